/*
 * Deletes files under the given folders that match optional name patterns and are at least a
 * minimum age, then removes any subfolders left empty. Apply first stops each listed service that
 * is running, and its finally block restarts only the services it stopped, even if a later step
 * throws. Files() supplies both Apply and MeasureBytes, so Preview sizes the same set that Apply
 * deletes. When the file layer is simulated, Apply does nothing.
 */
using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Delete caches, logs and temporary files from the given folders, optionally stopping services while doing so.
///
/// <para><b>Not revertible.</b> Deleted files are not backed up; Revert does nothing.</para>
/// </summary>
public sealed record CleanFiles(
    string Label,
    string[] Directories,
    string[]? Patterns = null,
    int MinAgeHours = 0,
    string[]? StopServices = null) : TweakAction
{
    public override string Key => "clean:" + Label;

    public override bool Revertible => false;

    /// <summary>
    /// Re-evaluated on every use; expands variables such as %TEMP% and silently drops folders that
    /// don't exist.
    /// </summary>
    private IEnumerable<string> Roots => Directories
        .Select(Environment.ExpandEnvironmentVariables)
        .Where(Directory.Exists);

    // Only files whose last-write time is at least MinAgeHours old.
    private IEnumerable<FileInfo> Files()
    {
        // With MinAgeHours 24 at 12:00 UTC, the cutoff is 12:00 UTC the day before; with 0 it is
        // now, so nearly every file qualifies.
        var cutoff = DateTime.UtcNow.AddHours(-MinAgeHours);
        // Skipping reparse points keeps the recursion from following links or junctions out of the
        // root.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
        };

        foreach (var root in Roots)
        {
            foreach (var filter in Patterns ?? ["*"])
            {
                foreach (var file in new DirectoryInfo(root).EnumerateFiles(filter, options))
                {
                    if (file.LastWriteTimeUtc <= cutoff) yield return file;
                }
            }
        }
    }

    /// <summary>
    /// A file removed after enumeration throws on Length and counts as 0 bytes.
    /// </summary>
    public long MeasureBytes() => Files().Sum(f => { try { return f.Length; } catch { return 0L; } });

    public override JsonNode? Capture(SystemContext s) => null;

    public override void Apply(SystemContext s)
    {
        if (s.Files.IsSimulated) return;

        var stopped = new List<string>();
        try
        {
            foreach (var service in StopServices ?? [])
            {
                // Only services this call stopped are recorded, so the finally block won't start
                // one that was already stopped.
                if (!s.Services.IsRunning(service)) continue;
                try { s.Services.Stop(service); stopped.Add(service); }
                catch (InvalidOperationException) { }
            }

            // Collected first so deletion does not disturb the enumeration.
            foreach (var file in Files().ToList())
            {
                try { file.Delete(); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            // Then empty directories. Bottom-up, so a directory emptied by the loop above goes too.
            foreach (var root in Roots)
            {
                // Longest paths first puts children before parents, so C:\T\a\b (8 characters)
                // goes before C:\T\a (6). The roots themselves are never listed and stay.
                var dirs = new DirectoryInfo(root).EnumerateDirectories("*",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                    .OrderByDescending(d => d.FullName.Length);

                foreach (var dir in dirs.ToList())
                {
                    // A folder still holding files that were too new to delete is kept.
                    try { if (!dir.EnumerateFileSystemInfos().Any()) dir.Delete(); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
        finally
        {
            foreach (var service in stopped)
            {
                try { s.Services.Start(service); } catch (InvalidOperationException) { }
            }
        }
    }

    public override void Revert(SystemContext s, JsonNode? snapshot) { /* see class remarks */ }

    /// <summary>
    /// Never reporting applied keeps the cleanup in every run.
    /// </summary>
    public override bool IsApplied(SystemContext s) => false; // it's a cleanup — it needs doing every time

    public override ChangePreview Preview(SystemContext s) => new(Label, Format(MeasureBytes()), "Cleaned", AlreadyApplied: false);

    /// <summary>Human-readable byte count.</summary>
    public static string Format(long bytes) => bytes switch
    {
        >= 1 << 30 => $"{bytes / (double)(1 << 30):0.0} GB",
        >= 1 << 20 => $"{bytes / (double)(1 << 20):0.0} MB",
        _          => $"{bytes / 1024.0:0} KB",
    };
}
