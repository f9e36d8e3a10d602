using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Install files into an existing game folder from a ZIP package, with integrity and confinement checks.
///
/// <para>The URL + SHA-256 pair is hard-coded in the recipe, so a compromised mirror can't change what's
/// installed. Every entry is resolved against the destination and required to stay inside it; a malicious
/// archive with <c>..\..\</c> paths is refused. Files Obderel overwrote are kept so a Revert can put them back.</para>
///
/// <para><see cref="TweakAction.Apply"/> refuses to run; the download and file work happen in
/// <see cref="ApplyWithResult"/>, which is given the HttpClient to use.</para>
/// </summary>
public sealed record InstallZipFiles(
    string Label,
    string Url,
    string Sha256,
    string EntryPrefix,
    string DestinationPattern) : TweakAction
{
    /// <summary>
    /// Keyed by URL, so two recipes pointing at the same package share one key.
    /// </summary>
    public override string Key => "zip:" + Url;

    private string Destination => Environment.ExpandEnvironmentVariables(DestinationPattern);

    public override JsonNode? Capture(SystemContext s) => null;

    // The file work needs an HttpClient, so callers use ApplyWithResult instead.
    public override void Apply(SystemContext s) => throw new InvalidOperationException("Use ApplyWithResult.");

    internal JsonNode? ApplyWithResult(SystemContext s, HttpClient http)
    {
        if (!Directory.Exists(Destination))
            throw new DirectoryNotFoundException($"{Destination} not found. Is the game installed?");

        // In simulation nothing is downloaded or written, and the empty snapshot makes Revert a
        // no-op.
        if (s.Files.IsSimulated) return Snap(Array.Empty<Installed>());

        // A GUID file name keeps concurrent or leftover downloads from colliding in the shared
        // temp folder.
        var download = Path.Combine(Path.GetTempPath(), $"obderel-{Guid.NewGuid():N}.zip");
        var installed = new List<Installed>();
        try
        {
            // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
            // package in memory.
            using (var response = http.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                using (var file = File.Create(download)) response.Content.CopyToAsync(file).GetAwaiter().GetResult();
            }

            // Integrity first — a tampered mirror fails here, before a single file is touched.
            using (var file = File.OpenRead(download))
            {
                // ToHexString yields uppercase hex, so the recipe hash is compared ignoring case.
                var hash = Convert.ToHexString(SHA256.HashData(file));
                if (!hash.Equals(Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "Downloaded file failed its integrity check; nothing was installed.");
                }
            }

            // The trailing separator keeps the prefix check from matching a sibling folder: with
            // root "C:\Game\", a target under "C:\Game2" fails StartsWith.
            var root = Path.GetFullPath(Destination + Path.DirectorySeparatorChar);
            // Each run gets its own timestamped backup folder, so a second install doesn't
            // overwrite the first run's originals.
            var backups = Path.Combine(s.BackupDirectory, "zip-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

            using var archive = ZipFile.OpenRead(download);
            foreach (var entry in archive.Entries)
            {
                if (!entry.FullName.StartsWith(EntryPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                // Directory entries end in '/'; folders are created on demand before each file is
                // extracted.
                if (entry.FullName.EndsWith('/')) continue;

                // GetFullPath collapses ".." segments before the confinement check, so "..\..\x"
                // resolves outside root and is skipped.
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard

                string? backup = null;
                if (File.Exists(target))
                {
                    // Backups mirror the file's path relative to root, so two files with the same
                    // name in different folders stay apart.
                    backup = Path.Combine(backups, Path.GetRelativePath(root, target));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(target, backup, overwrite: true);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // BackupPath stays null for files that didn't exist before; Revert deletes those
                // instead of restoring them. Recorded before extracting, so a file left half
                // written by a failed extraction is put back too.
                installed.Add(new Installed(target, backup));
                entry.ExtractToFile(target, overwrite: true);
            }

            return Snap(installed.ToArray());
        }
        catch
        {
            // No snapshot reaches the journal when this throws, so the files this run already
            // wrote are put back here before the failure is reported.
            Revert(s, Snap(installed.ToArray()));
            throw;
        }
        finally
        {
            // Cleanup failure is swallowed so it can't replace an exception from the download,
            // hash check or extraction.
            try { File.Delete(download); } catch { }
        }
    }

    public override void Revert(SystemContext s, JsonNode? snapshot)
    {
        var installed = Read<Installed[]>(snapshot) ?? Array.Empty<Installed>();
        foreach (var record in installed)
        {
            // A missing backup file falls through to deleting the installed file.
            if (record.BackupPath is not null && File.Exists(record.BackupPath))
                File.Copy(record.BackupPath, record.Path, overwrite: true);
            else if (File.Exists(record.Path))
                File.Delete(record.Path);
        }
    }

    public override bool IsApplied(SystemContext s) => false; // the HTTP\file work must run, so never treat as applied

    public override ChangePreview Preview(SystemContext s) => new(
        Label,
        Directory.Exists(Destination) ? "Game found" : "(game not installed)",
        $"Install {EntryPrefix}* from verified package", AlreadyApplied: false);

    private sealed record Installed(string Path, string? BackupPath);
}
