/*
 * Shows the update window with visual styles on an STA thread, blocks until it closes, then
 * returns exit code 0.
 */
using System;

internal class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // This must run before any window is created, or WinForms throws.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        using (updater.UpdateForm updateForm = new updater.UpdateForm())
        {
            System.Windows.Forms.Application.Run(updateForm);
        }
        return 0;
    }
}
