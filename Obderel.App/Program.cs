using System.IO;
using Obderel.App.Services;
using Velopack;

namespace Obderel.App;

/// <summary>Custom entry point so Velopack can run its first-run hook before anything else.</summary>
public static class Program
{
    private static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obderel");

    [STAThread]
    public static void Main()
    {
        // Velopack must run first so its install hooks act before any WPF state exists; the
        // callback records a setup marker in the local data folder.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => TelemetryService.WriteSetupMarker(DataDirectory, "setup"))
            .Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
