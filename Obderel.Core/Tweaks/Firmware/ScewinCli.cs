/*
 * Downloads a pinned firmware-settings tool package, checks it against SHA-256 hashes and runs its
 * export and import batch files in a throwaway temp directory to read, change and restore BIOS
 * setup options. Every public operation follows the same path: AcquireAsync unpacks the tool,
 * ExportFromAsync reads the current settings as a code page 437 script, and the directory is
 * deleted in a finally block. ApplyAsync and RestoreAsync both go through WriteAsync, which plans
 * changes against a fresh export, backs up that export, imports, and reads back to verify each
 * change. ApplyAsync records a FirmwareJournal before the import runs, and RestoreAsync later uses
 * those entries to put the old values back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obderel.Core.Tweaks.Firmware;

public sealed class ScewinCli
{
    private readonly HttpClient httpClient;
    private readonly IScewinCommandRunner commandRunner;
    private readonly string backupRoot;
    /// <summary>
    /// Byte caps: 5 MiB (5,242,880) for the downloaded archive and for each member in it, and 8 MiB
    /// (8,388,608) for an exported script.
    /// </summary>
    private const int MaxZipBytes = 5 * 1024 * 1024;
    private const int MaxScriptBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Registering the code pages provider is required on .NET (Core) before
    /// Encoding.GetEncoding(437) can succeed, because only a few encodings are built in; without it
    /// the type initializer would throw on first use.
    /// </summary>
    static ScewinCli()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ScriptEncoding = Encoding.GetEncoding(437);
    }

    /// <summary>
    /// Every script read or written here uses this encoding, matching the chcp 437 line in the
    /// generated import batch file.
    /// </summary>
    private static readonly Encoding ScriptEncoding;
    private readonly ScewinManifest manifest;
    public ScewinCli(HttpClient http, IScewinCommandRunner commands, string backupDirectory)
    {
        httpClient = http;
        commandRunner = commands;
        backupRoot = backupDirectory;
        manifest = ScewinManifest.Production;
    }

    /// <summary>
    /// Chains to the public constructor, then replaces the production manifest, so the download URL
    /// and the expected hashes come from the caller.
    /// </summary>
    internal ScewinCli(HttpClient http, IScewinCommandRunner commands, string backupDirectory, ScewinManifest manifest)
        : this(http, commands, backupDirectory)
    {
        this.manifest = manifest;
    }

    /// <summary>
    /// Reads the current settings without changing anything. It also tries to keep a timestamped
    /// copy in backupRoot, but if the disk write fails with an IO or access error it still returns
    /// the export, with SavedPath left unset.
    /// </summary>
    public async Task<ScewinExport> ExportAsync(CancellationToken ct = default)
    {
        var directory = await AcquireAsync(ct).ConfigureAwait(false);
        try
        {
            var export = await ExportFromAsync(directory, ct).ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(backupRoot);
                var saved = Path.Combine(backupRoot, $"export-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt");
                await File.WriteAllTextAsync(saved, export.Script, ScriptEncoding, ct).ConfigureAwait(false);
                return export with { SavedPath = saved };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return export; }
        }
        finally { TryDelete(directory); }
    }

    public async Task<ScewinBatchResult> ApplyAsync(
        FirmwareIdentity machine,
        IReadOnlyList<BiosSetting> settings,
        BiosContext context,
        FirmwareJournal journal,
        CancellationToken ct = default)
    {
        // CheckMachine returns reasons to refuse; any reason aborts before anything is downloaded
        // or run.
        var blocked = FirmwareSafetyPolicy.CheckMachine(machine);
        if (blocked is not null && blocked.Count > 0) throw new InvalidOperationException(string.Join(" ", blocked));

        // Grouping first keeps a repeated setting Id from making ToDictionary throw; the first
        // title wins.
        var titles = settings.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First().Title);
        // Filled by the beforeImport callback. It stays empty if the plan has no changes, because
        // WriteAsync then returns before calling it.
        FirmwareJournalEntry[] pending = [];
        var result = await WriteAsync(
            export => FirmwareSafetyPolicy.Review(settings, export, context)
                .SelectMany(r => r.Changes.Select(c => (setting: r.Setting.Id, change: c))).ToArray(),
            (changes, backup) =>
            {
                // Record the journal before the import runs. Without this a power
                // loss after a successful import would leave no exact restore point.
                var now = DateTimeOffset.Now;
                // All entries share one timestamp and the backup path, so a batch can later be
                // matched to the export saved just before it.
                pending = changes.Select(c => new FirmwareJournalEntry(
                    c.SettingId,
                    c.Change.Question,
                    titles.GetValueOrDefault(c.SettingId, c.Change.Question),
                    c.Change.FromCode,
                    c.Change.FromLabel,
                    c.Change.ToCode,
                    c.Change.ToLabel,
                    machine.BoardManufacturer,
                    machine.BoardProduct,
                    machine.BiosVersion,
                    backup,
                    now)).ToArray();
                journal.Add(pending);
            },
            ct).ConfigureAwait(false);
        // A change counts as verified only when the read-back code equals ToCode. A question
        // missing from the read-back has a null code and lands in neither set.
        var verified = result.Written.Where(w => w.Verified).Select(w => w.Change.Question).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unchanged = result.Written
            .Where(w => string.Equals(w.ReadBackCode, w.Change.FromCode, StringComparison.OrdinalIgnoreCase))
            .Select(w => w.Change.Question).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A read-back that shows the old value means the write didn't take, so
        // the entry would otherwise sit in the journal forever as "changed - restorable".
        journal.Remove(pending.Where(p => unchanged.Contains(p.Question)).ToArray());
        // Entries from this batch that the read-back confirmed. Any other active entry for the
        // same question is superseded and retired in the next step, so only the newest one drives
        // a restore.
        var kept = pending.Where(p => verified.Contains(p.Question)).ToHashSet();
        journal.Retire(journal.All.Where(e => e.IsActive && verified.Contains(e.Question) && !kept.Contains(e)).ToArray(), DateTimeOffset.Now);
        return result;
    }

    /// <summary>
    /// Puts back the FromCode values recorded by ApplyAsync. Entries for another board or BIOS
    /// version are retired without writing, and for each question only the newest entry is
    /// restored.
    /// </summary>
    public async Task<ScewinBatchResult> RestoreAsync(
        FirmwareIdentity machine,
        FirmwareJournal journal,
        CancellationToken ct = default)
    {
        var blocked = FirmwareSafetyPolicy.CheckMachine(machine);
        if (blocked is not null && blocked.Count > 0) throw new InvalidOperationException(string.Join(" ", blocked));
        var now = DateTimeOffset.Now;
        var skipped = new List<(string Question, string Reason)>();
        var active = journal.All.Where(e => e.IsActive).ToArray();
        // Entries saved by another machine or BIOS version aren't evidence that
        // *this* BIOS still holds a Obderel value, so they shouldn't keep asking
        // forever. A BIOS update resets every setting, so nothing is lost.
        var foreign = active.Where(e => !e.IsFor(machine)).ToArray();
        journal.Retire(foreign, now);
        foreach (var entry in foreign)
            skipped.Add((entry.Question, $"{entry.Title}: changed under BIOS {entry.BiosVersion}, " +
                                         "which has since been updated or replaced; a BIOS update resets it, " +
                                         "so there's nothing to restore."));
        var relevant = active.Where(e => e.IsFor(machine)).ToArray();
        var byQuestion = relevant.GroupBy(e => e.Question, StringComparer.OrdinalIgnoreCase).ToArray();
        // OrderBy is stable, so if two entries share AppliedAt, the one later in journal order is
        // taken.
        var newest = byQuestion.Select(g => g.OrderBy(e => e.AppliedAt).Last()).ToArray();
        // Entries we don't restore (and which nothing else supersedes) would
        // otherwise say "changed" again on every screen visit, forever.
        journal.Retire(byQuestion.SelectMany(g => g.Where(e => !newest.Contains(e))).ToArray(), now);
        // If nothing is left for this machine, no tool is downloaded, and the result carries only
        // the skip reasons for foreign entries.
        if (newest.Length == 0)
            return new ScewinBatchResult("", Array.Empty<ScewinWrittenChange>(), "") { Skipped = skipped };

        // Entries resolved here (restored, no-op, or skipped) leave the journal
        // even if the import later fails, so one recorded change can't sit in
        // the journal forever.
        var closed = new List<FirmwareJournalEntry>();
        // Maps a question back to its journal entry, so verified writes can be marked restored
        // after WriteAsync returns.
        var planned = new Dictionary<string, FirmwareJournalEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Runs against the fresh export inside WriteAsync. Each entry is either closed without
            // a write or queued as a change from its current code back to FromCode.
            var result = await WriteAsync(export =>
            {
                var writable = new List<(string, FirmwareChange)>();
                foreach (var entry in newest)
                {
                    if (FirmwareSafetyPolicy.IsForbidden(entry.Question) ||
                        !export.TryGetOptions(entry.Question, out var options, out _))
                    {
                        closed.Add(entry);
                        skipped.Add((entry.Question, $"{entry.Title}: \"{entry.Question}\" can't be read any more."));
                        continue;
                    }
                    // Single throws if no option or more than one option is marked selected. That
                    // happens inside planning, before any import, and the finally block still
                    // retires entries closed so far.
                    var current = options.Single(o => o.Selected);
                    if (string.Equals(current.Code, entry.FromCode, StringComparison.OrdinalIgnoreCase))
                        { closed.Add(entry); continue; } // already restored (or never left)
                    if (!string.Equals(current.Code, entry.ToCode, StringComparison.OrdinalIgnoreCase))
                        // Changed outside Obderel since: a restore would clobber that.
                        { closed.Add(entry); skipped.Add((entry.Question, $"{entry.Title}: \"{entry.Question}\" is now {current.Label}, changed outside Obderel, so it's left as it is.")); continue; }
                    // Example: an entry changed from code 0 to 1, and the BIOS now shows 1. If
                    // code 0 is still offered, the entry is planned as 1 -> 0; if it is gone, the
                    // entry is skipped.
                    var previous = options.SingleOrDefault(o => string.Equals(o.Code, entry.FromCode, StringComparison.OrdinalIgnoreCase));
                    if (previous is null)
                        { closed.Add(entry); skipped.Add((entry.Question, $"{entry.Title}: this BIOS no longer offers {entry.FromLabel} for \"{entry.Question}\".")); continue; }
                    planned[entry.Question] = entry;
                    writable.Add((entry.SettingId, new FirmwareChange(entry.Question, current.Code, current.Label, previous.Code, previous.Label)));
                }
                return writable;
            }, beforeImport: null, ct).ConfigureAwait(false);
            // Only verified writes are marked restored. Planned entries whose read-back didn't
            // match stay active, so a later Restore can try them again.
            journal.MarkRestored(result.Written.Where(w => w.Verified).Select(w => planned[w.Change.Question]).ToArray(), DateTimeOffset.Now);
            return result with { Skipped = skipped };
        }
        finally
        {
            journal.Retire(closed, now);
        }
    }

    /// <summary>
    /// The plan receives the parsed current export and returns the changes to make; an empty plan
    /// returns an empty result without importing. Any exception thrown before the import batch runs
    /// means nothing was written. Failures during or after the import come out as
    /// FirmwareWriteUncertainException carrying the backup path.
    /// </summary>
    private async Task<ScewinBatchResult> WriteAsync(
        Func<AmisceScript, IReadOnlyList<(string SettingId, FirmwareChange Change)>> plan,
        Action<IReadOnlyList<(string SettingId, FirmwareChange Change)>, string>? beforeImport,
        CancellationToken ct)
    {
        var directory = await AcquireAsync(ct).ConfigureAwait(false);
        try
        {
            var export = await ExportFromAsync(directory, ct).ConfigureAwait(false);
            var parsed = AmisceScript.Parse(export.Script);
            var changes = plan(parsed);
            if (changes.Count == 0)
                return new ScewinBatchResult("", Array.Empty<ScewinWrittenChange>(), export.ToolOutput);
            // Checked again here, not only in the callers, so no plan can import a forbidden
            // question.
            if (changes.Any(c => FirmwareSafetyPolicy.IsForbidden(c.Change.Question)))
                throw new InvalidOperationException("Refusing to write an excluded BIOS setting category.");

            var selections = changes.Select(c => (c.Change.Question, c.Change.ToCode)).ToArray();
            if (!parsed.TryBuildImportByCode(selections, out var importScript, out var reason))
                throw new InvalidDataException("Could not prepare the BIOS import: " + reason);
            // The generated import is parsed back and each question checked for ToCode before the
            // BIOS is touched, so a builder mismatch fails with nothing written.
            var imported = AmisceScript.Parse(importScript);
            foreach (var change in changes)
            {
                if (!imported.TryGetOptions(change.Change.Question, out var options, out _))
                    throw new InvalidDataException($"The import doesn't select {change.Change.ToLabel} for \"{change.Change.Question}\".");
                var selected = options.Single(o => o.Selected);
                if (!string.Equals(selected.Code, change.Change.ToCode, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"The import doesn't select {change.Change.ToLabel} for \"{change.Change.Question}\".");
            }

            Directory.CreateDirectory(backupRoot);
            // The GUID keeps two backups made in the same second from overwriting each other.
            var backup = Path.Combine(backupRoot, $"amisce-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.txt");
            await File.WriteAllTextAsync(backup, export.Script, ScriptEncoding, ct).ConfigureAwait(false);
            // Runs after the backup exists and before nvram.txt is written, so the journal points
            // at a real backup even if the import is interrupted.
            beforeImport?.Invoke(changes, backup);
            await File.WriteAllTextAsync(Path.Combine(directory, "nvram.txt"), importScript, ScriptEncoding, ct).ConfigureAwait(false);
            (int ExitCode, string Output) result;
            // Any failure here, including cancellation, is treated as possibly partial, since the
            // tool may have written some settings before failing.
            try
            {
                result = await commandRunner.RunAsync(directory, "Import-checked.bat", ct).ConfigureAwait(false);
                EnsureSuccess(result, "import");
            }
            catch (Exception ex)
            {
                throw new FirmwareWriteUncertainException(
                    "The BIOS import didn't finish cleanly, so some settings may have changed. " +
                    "Read your BIOS to see where it stands; Restore puts back anything Obderel changed. " +
                    "Your settings from before are saved at " + backup + ".", backup, ex);
            }

            ScewinExport exported;
            AmisceScript after;
            try
            {
                exported = await ExportFromAsync(directory, ct).ConfigureAwait(false);
                after = AmisceScript.Parse(exported.Script);
                // A different number of question headers means the read-back can't be compared
                // option by option with the export taken before the import, so the write is
                // reported as unconfirmed.
                if (after.QuestionHeaderCount != parsed.QuestionHeaderCount)
                    throw new InvalidDataException($"The read-back export has {after.QuestionHeaderCount} settings, not {parsed.QuestionHeaderCount}.");
            }
            catch (Exception ex)
            {
                throw new FirmwareWriteUncertainException(
                    "The BIOS import ran, but reading the settings back failed, so the change isn't confirmed. " +
                    "Read your BIOS to check; Restore puts back anything Obderel changed. " +
                    "Your settings from before are saved at " + backup + ".", backup, ex);
            }
            // Per change: a missing question gives Verified = false with a null code; otherwise
            // the selected code is stored as ReadBackCode, and Verified is true when it equals
            // ToCode.
            var written = changes.Select(c =>
            {
                if (!after.TryGetOptions(c.Change.Question, out var options, out _))
                    return new ScewinWrittenChange(c.SettingId, c.Change, false, null);
                var code = options.SingleOrDefault(o => o.Selected)?.Code;
                return new ScewinWrittenChange(c.SettingId, c.Change, string.Equals(code, c.Change.ToCode, StringComparison.OrdinalIgnoreCase), code);
            }).ToArray();
            return new ScewinBatchResult(backup, written, result.Output);
        }
        finally { TryDelete(directory); }
    }

    private async Task<ScewinExport> ExportFromAsync(string directory, CancellationToken ct)
    {
        var file = Path.Combine(directory, "nvram.txt");
        // Removes the last export or import script first, so a stale file can't pass as output
        // from this run; File.Delete does nothing when the file is absent.
        File.Delete(file);
        var output = await commandRunner.RunAsync(directory, "Export.bat", ct).ConfigureAwait(false);
        EnsureSuccess(output, "export");
        if (!File.Exists(file)) throw new InvalidDataException("SCEWIN did not create nvram.txt.");
        long length = new FileInfo(file).Length;
        // A zero-length file or one over 8 MiB is rejected before it is read into memory.
        if (length == 0 || length > MaxScriptBytes) throw new InvalidDataException("SCEWIN export has an invalid size.");
        var script = await File.ReadAllTextAsync(file, ScriptEncoding, ct).ConfigureAwait(false);
        if (AmisceScript.Parse(script).QuestionNames.Count == 0)
            throw new InvalidDataException("SCEWIN export contains no setup questions.");
        return new ScewinExport(script, output.Output);
    }

    /// <summary>
    /// A zero exit code is not enough: output containing "ERROR:" or "Unable to load Driver" also
    /// fails. Only the first 512 characters go into the message, so 2,000 characters of output are
    /// cut to 512.
    /// </summary>
    private static void EnsureSuccess((int ExitCode, string Output) result, string operation)
    {
        if (result.ExitCode != 0 || result.Output.Contains("ERROR:", StringComparison.OrdinalIgnoreCase) ||
            result.Output.Contains("Unable to load Driver", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"SCEWIN {operation} failed ({result.ExitCode}): {result.Output[..Math.Min(512, result.Output.Length)]}");
    }

    private async Task<string> AcquireAsync(CancellationToken ct)
    {
        using var response = await httpClient.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // When the server sends no Content-Length, this comparison with null is false, and the
        // read loop below enforces the cap instead.
        if (response.Content.Headers.ContentLength > MaxZipBytes)
            throw new InvalidDataException("SCEWIN archive is larger than expected.");
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        // Reads in 81,920-byte chunks and checks the running total before each write, so an
        // oversized body stops at the first chunk that would pass 5 MiB.
        var chunk = new byte[80 * 1024];
        int length;
        while ((length = await input.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + length > MaxZipBytes) throw new InvalidDataException("SCEWIN archive is larger than expected.");
            buffer.Write(chunk, 0, length);
        }
        var bytes = buffer.ToArray();
        // The whole archive is hashed before any member is opened; one differing byte rejects the
        // package.
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(manifest.ZipHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SCEWIN archive hash differs from the reviewed package.");

        // A fresh GUID-named folder per call keeps runs apart; callers delete it with TryDelete
        // when finished.
        var directory = Path.Combine(Path.GetTempPath(), "Obderel-SCEWIN-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            // Members are looked up under this fixed folder with exact, case-sensitive names taken
            // from manifest.Files.
            const string prefix = "5.05.01.0002/";
            foreach (var file in manifest.Files)
            {
                // SingleOrDefault throws if the archive holds the same member name twice. Each
                // member is also size-capped and hashed against its own manifest value before
                // being written.
                var entry = archive.Entries.SingleOrDefault(e => string.Equals(e.FullName, prefix + file.Key, StringComparison.Ordinal));
                if (entry is null || entry.Length == 0 || entry.Length > MaxZipBytes)
                    throw new InvalidDataException("SCEWIN package is missing " + file.Key + ".");
                await using var source = entry.Open();
                using var copy = new MemoryStream();
                await source.CopyToAsync(copy, ct).ConfigureAwait(false);
                var data = copy.ToArray();
                if (!Convert.ToHexString(SHA256.HashData(data)).Equals(file.Value, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SCEWIN package member " + file.Key + " has an unexpected hash.");
                await File.WriteAllBytesAsync(Path.Combine(directory, file.Key), data, ct).ConfigureAwait(false);
            }
            // The verified archive members are only extracted in this temporary
            // directory; the import batch file is written beside them.
            await File.WriteAllTextAsync(Path.Combine(directory, "Import-checked.bat"),
                "@echo off\r\nchcp 437 >NUL\r\nBOUTx64.exe /I /S nvram.txt /r\r\n",
                Encoding.ASCII, ct).ConfigureAwait(false);
            return directory;
        }
        catch
        {
            TryDelete(directory);
            throw;
        }
    }

    /// <summary>
    /// Deletes the settings script first, then the whole folder. IO and access errors are
    /// swallowed, so a failed cleanup never hides the real result or exception, but files may be
    /// left in the temp folder.
    /// </summary>
    private static void TryDelete(string directory)
    {
        try { File.Delete(Path.Combine(directory, "nvram.txt")); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        try { Directory.Delete(directory, recursive: true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
