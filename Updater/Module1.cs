using System;

internal class Module1
{
    [STAThread]
    internal static int Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        using (updater.UpdateForm updateForm = new updater.UpdateForm())
        {
            System.Windows.Forms.Application.Run((System.Windows.Forms.Form)updateForm);
        }
        return 0;
    }
}
