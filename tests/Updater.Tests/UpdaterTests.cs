using System.Diagnostics;
using System.IO.Compression;
using Obderel.Tests;

namespace Updater.Tests;

/// <summary>The updater run as a user runs it: under Mono and Xvfb, in the app's folder.</summary>
public sealed class UpdaterTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("obderel-updater-").FullName;
    private string Releases => Path.Combine(_dir, "releases");
    private string App => Path.Combine(_dir, "app");
    private StandIn _server = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Releases);
        Directory.CreateDirectory(App);
        File.WriteAllText(Path.Combine(App, "data.txt"), "old");
        _server = await StandIn.StartAsync("--releases", Releases);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>The solution's build output for this configuration.</summary>
    private static string Built(string project, string file)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "Obderel.sln"))) root = root.Parent!;
        // output.Parent.Name is the folder above the test output, which in a
        // bin/configuration/framework layout is the configuration name.
        return Path.Combine(root.FullName, project, "bin", output.Parent!.Name, "net48", file);
    }

    private int RunUpdater()
    {
        // "-a" lets xvfb-run pick a free display. The working directory is the app folder the
        // updater acts on.
        var start = new ProcessStartInfo("xvfb-run", ["-a", "mono", Built("Updater", "Updater.exe")]) { WorkingDirectory = App };
        start.Environment["OBDEREL_UPDATE_URL"] = _server.Url + "/api/update/";
        using var updater = Process.Start(start)!;
        // Gives the updater at most 90 seconds to exit.
        Assert.True(updater.WaitForExit(TimeSpan.FromSeconds(90)));
        return updater.ExitCode;
    }

    [Fact]
    public async Task UpdatesTheAppFolderKeepsABackupAndLaunchesTheApp()
    {
        // The release zip carries a new data.txt and the LaunchedApp build named Obderel.exe.
        using (var zip = ZipFile.Open(Path.Combine(Releases, "1.2.0.zip"), ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("data.txt").Open())) writer.Write("new");
            zip.CreateEntryFromFile(Built("tests/LaunchedApp", "Obderel.exe"), "Obderel.exe");
        }
        // A .txt with a higher version number than 1.2.0 must not be taken as the release.
        File.WriteAllText(Path.Combine(Releases, "1.10.0.txt"), "not a release");

        Assert.Equal(0, RunUpdater());

        Assert.Equal("new", File.ReadAllText(Path.Combine(App, "data.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(App, "backup", "data.txt")));
        // The downloaded archive must not be left in the app folder.
        Assert.False(File.Exists(Path.Combine(App, "Obderel.zip")));
        // The launched app writes launched.txt after the updater has exited, so this polls up to
        // 100 × 100 ms, ten seconds.
        for (var i = 0; i < 100 && !File.Exists(Path.Combine(App, "launched.txt")); i++) await Task.Delay(100);
        Assert.True(File.Exists(Path.Combine(App, "launched.txt")));
    }

    [Fact]
    public void WithNoReleaseOrAFailedDownloadNothingChanges()
    {
        Assert.Equal(1, RunUpdater());

        // With no release there is no backup folder and no other leftover.
        Assert.Equal(["data.txt"], Directory.GetFileSystemEntries(App).Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(Path.Combine(App, "data.txt")));

        // The server names a release it then fails to send: the updater ends at once, not at its timeout.
        File.CreateSymbolicLink(Path.Combine(Releases, "1.3.0.zip"), "missing");
        // The symbolic link points at a missing target, so the release is listed but its download
        // fails.
        Assert.Equal(1, RunUpdater());
        Assert.Equal("old", File.ReadAllText(Path.Combine(App, "data.txt")));
    }
}
