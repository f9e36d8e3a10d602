using Obderel.Core.Platform;
using System.Text.Json.Nodes;

namespace Obderel.Core.Tweaks;

/// <summary>One key edit inside an ini section.</summary>
public sealed record IniEdit(string Section,
    string Key,
    string Value);

/// <summary>
/// Sets keys in the game's own ini files. The path can glob one directory
/// level with a <c>*</c> segment, and then every match is edited. An ini is
/// parsed, edited, and written back whole. With <see cref="Lock"/> the file
/// is also set read-only, for games that rewrite their own settings on
/// exit; revert clears the flag again.
/// </summary>
public sealed record EditIniFile(string Label,
    string FilePathPattern,
    IniEdit[] Edits) : TweakAction
{
    /// <inheritdoc />
    public override string Key =>
        $"ini:{FilePathPattern.ToUpperInvariant()}:{Label}";

    /// <summary>
    /// Gets whether the files are locked read-only afterwards, so the game
    /// can't rewrite them on exit.
    /// </summary>
    public bool Lock { get; init; }

    /// <summary>
    /// Gets the concrete file paths the pattern resolves to, right now.
    /// </summary>
    /// <returns>One path per match, or empty when there's nothing.</returns>
    public IReadOnlyList<string> ResolveFiles()
    {
        string pattern =
            Environment.ExpandEnvironmentVariables(FilePathPattern);
        if (!pattern.Contains('*'))
            return File.Exists(pattern) ? [ pattern ] : [];

        int star = pattern.IndexOf('*');
        // Text before the star ends in a separator, so this yields the folder holding the wildcard
        // level.
        string? baseDir =
            Path.GetDirectoryName(pattern[..star]);
        // Keeps only what follows the first separator after the star, so the star must be a whole
        // directory segment. For "C:\G\*\cfg\a.ini" rest is "cfg\a.ini" and each subfolder of
        // "C:\G" is tried.
        string rest = pattern[(pattern.IndexOf(Path.DirectorySeparatorChar,
            star) + 1)..];
        if (!Directory.Exists(baseDir))
            return [];
        return Directory.GetDirectories(baseDir)
            .Select(d => Path.Combine(d, rest))
            .Where(File.Exists)
            .ToList();
    }

    /// <inheritdoc />
    public override JsonNode? Capture(SystemContext s)
    {
        // Records each edited key's prior value per file, with null where the key was absent, so
        // revert can remove it again.
        var states = ResolveFiles()
            .Select(f =>
            {
                var ini = IniDocument.Parse(s.Files.ReadText(f));
                return new FileState(f, Edits
                    .Select(e => new KeyState(e.Section,
                        e.Key,
                        ini.Get(e.Section, e.Key)))
                    .ToArray());
            })
            .ToArray();
        return Snap(states);
    }

    /// <inheritdoc />
    public override void Apply(SystemContext s)
    {
        var files = ResolveFiles();
        // Failing here instead of silently doing nothing, because the game creates the file on
        // first launch.
        if (files.Count == 0)
            throw new FileNotFoundException(
                $"{Label}: the game's settings file wasn't found. " +
                "Launch the game once, then try again.");
        foreach (string file in files)
        {
            var ini = IniDocument.Parse(s.Files.ReadText(file));
            foreach (var edit in Edits)
                ini.Set(edit.Section, edit.Key, edit.Value);
            s.Files.WriteText(file, ini.ToString());
            // Set only after writing, since a read-only file could not be written.
            if (Lock) s.Files.SetReadOnly(file, true);
        }
    }

    /// <inheritdoc />
    public override void Revert(SystemContext s,
        JsonNode? snapshot)
    {
        foreach (var state in Read<FileState[]>(snapshot)
                 ?? Array.Empty<FileState>())
        {
            // Files deleted since capture are skipped; files that appeared since capture are not
            // touched.
            if (!File.Exists(state.Path)) continue;
            var ini =
                IniDocument.Parse(s.Files.ReadText(state.Path));
            foreach (var key in state.Keys)
            {
                // When the same section and key appear twice in Edits, only the first entry's
                // value is compared here.
                string? ours = Edits.FirstOrDefault(e
                    => e.Section == key.Section
                    && e.Key == key.Key)?.Value;
                // Put back what was there, but never clobber a value
                // someone else set in the meantime.
                if (ours != null
                    && ini.Get(key.Section, key.Key) != ours)
                    continue;
                // A null prior value means the key did not exist before apply.
                if (key.Value == null)
                    ini.Remove(key.Section, key.Key);
                else
                    ini.Set(key.Section, key.Key, key.Value);
            }
            s.Files.WriteText(state.Path, ini.ToString());
            // WriteText writes through the read-only flag that apply set; clearing it
            // afterwards only runs if the write succeeded.
            if (Lock) s.Files.SetReadOnly(state.Path, false);
        }
    }

    /// <inheritdoc />
    public override bool IsApplied(SystemContext s)
    {
        var files = ResolveFiles();
        // No matching file counts as not applied, so a missing game shows the tweak as off.
        return files.Count > 0 && files.All(f =>
        {
            var ini = IniDocument.Parse(s.Files.ReadText(f));
            return Edits.All(e
                => ini.Get(e.Section, e.Key) == e.Value);
        });
    }

    /// <inheritdoc />
    public override ChangePreview Preview(SystemContext s)
    {
        var files = ResolveFiles();
        string current = files.Count == 0
            ? "(settings file not found: launch the game once)"
            : $"{files.Count} settings file(s)";
        return new ChangePreview(Label, current,
            $"{Edits.Length} settings", IsApplied(s));
    }

    private sealed record FileState(string Path,
        KeyState[] Keys);
    private sealed record KeyState(string Section,
        string Key,
        string? Value);
}
