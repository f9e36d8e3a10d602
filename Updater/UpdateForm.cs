using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// How an update ended. SUCCESS is the exit code 0; the failures are numbered below the literal
/// exit codes 4 to 7 (rollback, failed restore, failed launch, timeout) so none collide.
/// </summary>
public enum updateErrors
{
    SUCCESS = 0,
    DOWNLOAD_FAILED = 1,
    CHECKSUM_MISMATCH = 2,
    BACKUP_FAILED = 3,
}

namespace updater
{
    /// <summary>
    /// The updater's window: a loading bar whose inner panel the Updater widens as the download
    /// and the extraction progress. Showing it runs the update.
    /// </summary>
    public class UpdateForm : Form
    {
        private readonly Panel outerPanel = new Panel();
        private readonly Panel innerPanel = new Panel();

        public UpdateForm()
        {
            Text = "Updating Obderel";
            ClientSize = new Size(360, 60);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            outerPanel.SetBounds(20, 24, 320, 12);
            outerPanel.BackColor = Color.Gainsboro;
            innerPanel.SetBounds(0, 0, 0, 12);
            innerPanel.BackColor = Color.SteelBlue;
            outerPanel.Controls.Add(innerPanel);
            Controls.Add(outerPanel);
            Shown += OnShown;
        }

        private void OnShown(object sender, EventArgs e)
        {
            Updater update = new Updater { outerPanel = outerPanel, innerPanel = innerPanel, updateForm = this };
            updateErrors result = update.StartUpdateProcess();
            // On success the extraction goes on in the background and ends the program itself;
            // a failure before it ends the program with that failure's number.
            if (result != updateErrors.SUCCESS)
                Environment.Exit((int)result);
        }
    }
}
