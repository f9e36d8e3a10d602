/*
 * Runs the firmware-settings flow from export to restore. Cli builds a ScewinCli over a zip
 * package whose manifest hashes come from those same bytes. The nested Tool runner keeps the NVRAM
 * script text in a property: export writes it to nvram.txt, and import copies the starred options
 * back into it. The single test exports, reviews settings under FirmwareSafetyPolicy, applies two
 * of them into a FirmwareJournal, changes one from outside, reconciles, restores, and checks that
 * a different BIOS vendor is refused. Every step reads or rewrites _tool.Nvram, so the steps must
 * run in this order.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Obderel.Core.Tweaks.Firmware;

namespace Obderel.Core.Tests;

public sealed class BiosTests : IDisposable
{
    /// <summary>
    /// Three questions in the script format AmisceScript parses. On each, the star marks the
    /// currently selected option: Select moves that star, and TryGetOptions reports it as Selected.
    /// The Secure Boot question has only a token and its options, and the review must propose no
    /// change for it.
    /// </summary>
    private const string Nvram = """
        HIICrc32= 1A2B3C4D

        // FORM SET
        // FORM
        Setup Question	= Power Down Enable
        Help String	= Memory power down
        Token	=10	// Do NOT change this line
        Offset	=20
        Width	=01
        BIOS Default =[01]Enabled
        Options	=[00]Disabled	// Move "*" to the desired Option
                 *[01]Enabled

        Setup Question	= Above 4G Decoding
        Token	=11	// Do NOT change this line
        Offset	=21
        Width	=01
        Options	=*[00]Disabled	// Move "*" to the desired Option
                 [01]Enabled

        Setup Question	= Secure Boot
        Token	=12	// Do NOT change this line
        Options	=*[01]Enabled	// Move "*" to the desired Option
                 [00]Disabled

        """;

    /// <summary>
    /// Each test instance gets its own temp directory for backups and the journal, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("obderel-bios-").FullName;
    /// <summary>
    /// Line endings are normalised to LF so the script text is the same whatever line endings the
    /// source file was saved with.
    /// </summary>
    private readonly Tool _tool = new() { Nvram = Nvram.Replace("\r\n", "\n") };
    /// <summary>
    /// Machine identity passed to apply, reconcile and restore. The last step copies it with a
    /// different BiosVendor to see apply refused.
    /// </summary>
    private readonly FirmwareIdentity _machine = new("ASUSTeK COMPUTER INC.", "PRIME Z790-P", "American Megatrends Inc.", "1402", true, false);
    /// <summary>
    /// Review uses the CPU maker and the discrete-GPU flag to decide which settings come out Ready.
    /// </summary>
    private readonly BiosContext _context = new(CpuMaker.Intel, HasDiscreteGpu: true);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Puts both tool files under one top-level folder in the package. The manifest's package hash
    /// and per-file SHA-256 hashes are computed from those exact bytes, so ScewinCli's download and
    /// file checks match them.
    /// </summary>
    private ScewinCli Cli()
    {
        var files = new Dictionary<string, byte[]> { ["BOUTx64.exe"] = "tool"u8.ToArray(), ["Export.bat"] = "@BOUTx64.exe /o /s nvram.txt"u8.ToArray() };
        // The archive is created with leaveOpen true so the MemoryStream survives disposal of the
        // archive, which writes the central directory. ToArray must therefore come after this
        // using block.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in files)
                using (var entry = archive.CreateEntry("5.05.01.0002/" + name).Open()) entry.Write(bytes);
        var package = zip.ToArray();
        var manifest = new ScewinManifest("https://files.example/scewin.zip", Convert.ToHexString(SHA256.HashData(package)),
            files.ToDictionary(f => f.Key, f => Convert.ToHexString(SHA256.HashData(f.Value))));
        // Backups go to a subfolder of the temp directory, and the HttpClient's handler is built
        // from the same package bytes the manifest hashes.
        return new ScewinCli(new HttpClient(new Serve(package)), _tool, Path.Combine(_dir, "backups"), manifest);
    }

    [Fact]
    public async Task BiosSettingsAreReviewedAppliedReadBackReconciledAndRestored()
    {
        var cli = Cli();
        var journalPath = Path.Combine(_dir, "firmware-journal.json");
        var journal = new FirmwareJournal(journalPath);
        // Only these two ids are applied, and the review below must find exactly these two Ready.
        var wanted = BiosSettings.All.Where(s => s.Id is "memory-power-down" or "rebar").ToArray();

        var export = await cli.ExportAsync();
        Assert.True(File.Exists(export.SavedPath));
        // Review checks every catalogued setting against the exported script.
        var reviews = FirmwareSafetyPolicy.Review(BiosSettings.All, AmisceScript.Parse(export.Script), _context);
        var ready = reviews.Where(r => r.State == BiosSettingState.Ready).ToArray();
        Assert.Equal(["memory-power-down", "rebar"], ready.Select(r => r.Setting.Id).Order());
        Assert.All(ready, r => Assert.True(r.Setting.PreselectedFor(BiosGoal.Fps)));
        Assert.DoesNotContain(reviews, r => r.Changes.Any(c => c.Question == "Secure Boot"));

        // Each written setting is read back after import and must be Verified. The journal is then
        // reloaded from its file to show the entries were persisted unchanged.
        var applied = await cli.ApplyAsync(_machine, wanted, _context, journal);
        Assert.All(applied.Written, w => Assert.True(w.Verified));
        Assert.Equal(2, journal.All.Count(e => e.IsActive));
        Assert.Equal(journal.All, new FirmwareJournal(journalPath).All);
        Assert.True(File.Exists(applied.BackupPath));

        // The player turns Above 4G Decoding off again in BIOS setup.
        _tool.Nvram = Select(_tool.Nvram, "Above 4G Decoding", "00");
        // Reconcile compares a fresh export with the journal. rebar no longer matches what was
        // applied, so its entry turns inactive while RestoredAt stays null: it changed, but not
        // through a restore.
        journal.Reconcile(AmisceScript.Parse((await cli.ExportAsync()).Script), _machine, DateTimeOffset.Now);
        var rebar = journal.All.Single(e => e.SettingId == "rebar");
        Assert.False(rebar.IsActive);
        Assert.Null(rebar.RestoredAt);

        // Restore writes back only the entry that is still active, so just memory-power-down is
        // written. The NVRAM then shows its original Enabled option starred again.
        var restored = await cli.RestoreAsync(_machine, journal);
        Assert.Single(restored.Written);
        Assert.NotNull(journal.All.Single(e => e.SettingId == "memory-power-down").RestoredAt);
        AmisceScript.Parse(_tool.Nvram).TryGetOptions("Power Down Enable", out var options, out _);
        Assert.Equal("Enabled", options.Single(o => o.Selected).Label);

        // The same apply is refused with InvalidOperationException once the identity's BiosVendor
        // differs.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            cli.ApplyAsync(_machine with { BiosVendor = "Phoenix" }, wanted, _context, journal));
    }

    /// <summary>
    /// Returns nvram with the star moved to the option with the given code. A failed selection
    /// fails the test, with the parser's error as the message.
    /// </summary>
    private static string Select(string nvram, string question, string code)
    {
        Assert.True(AmisceScript.Parse(nvram).TrySelectCode(question, code, out var updated, out var error), error);
        return updated;
    }

    /// <summary>Plays the vendor tool: export writes the NVRAM, import selects what the script selects.</summary>
    private sealed class Tool : IScewinCommandRunner
    {
        public required string Nvram { get; set; }

        /// <summary>
        /// Export.bat writes Nvram to nvram.txt. Any other batch file counts as an import, which
        /// copies each question's starred code from nvram.txt into Nvram.
        /// </summary>
        public Task<(int ExitCode, string Output)> RunAsync(string directory, string batchFile, CancellationToken ct)
        {
            var file = Path.Combine(directory, "nvram.txt");
            if (batchFile == "Export.bat")
            {
                File.WriteAllText(file, Nvram, Encoding.Latin1);
                return Task.FromResult((0, "Script file exported successfully."));
            }
            // Latin-1 is used on both sides, so every char below 256 maps to one byte and back,
            // and the round trip leaves the text unchanged.
            var import = AmisceScript.Parse(File.ReadAllText(file, Encoding.Latin1));
            foreach (var question in import.QuestionNames)
            {
                import.TryGetOptions(question, out var options, out _);
                // Single throws if an imported question has no starred option or more than one.
                Nvram = Select(Nvram, question, options.Single(o => o.Selected).Code);
            }
            return Task.FromResult((0, "Script file imported successfully."));
        }
    }
}
