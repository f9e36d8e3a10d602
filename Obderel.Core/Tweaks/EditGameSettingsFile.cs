/*
 * Reads and rewrites chosen settings inside a game's own settings file, parsing it in one of three
 * line formats. ResolveFiles turns the path pattern into existing files; Get and Set split the
 * text on '\n' and ask MatchLine, which picks the format's regex and compares keys ignoring case.
 * Apply writes every configured value into each resolved file, and Capture records the values
 * found beforehand so that Revert can put them back. IsApplied and Preview judge state through Get
 * alone.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Values in a game's own settings file, read and written there.
/// </summary>
public sealed record EditGameSettingsFile(string Label, string FilePathPattern, SettingsFormat Format, GameSetting[] Settings) : TweakAction
{
    // Key, quoted value. Valve's .vcfg/.res files: "setting.name" "value".
    private static readonly Regex Valve = new(@"^\s*""(?<key>[^""]+)""\s+""(?<val>[^""]*)""", RegexOptions.Compiled);
    // Call of Duty's: key, optional client index, '=', value (quoted or bare).
    private static readonly Regex Cod = new(@"^\s*(?<key>[A-Za-z_][A-Za-z0-9_]*)(@[^=\s]*)?\s*=\s*(?<val>""[^""]*""|[^\s/]+)", RegexOptions.Compiled);
    /// <summary>
    /// Fallback for any other format: a key of letters, digits, underscores or dots, '=', then a
    /// double-quoted value.
    /// </summary>
    private static readonly Regex Quoted = new(@"^\s*(?<key>[A-Za-z0-9_.]+)\s*=\s*""(?<val>[^""]*)""", RegexOptions.Compiled);

    /// <summary>
    /// The pattern is upper-cased, so two actions whose patterns differ only in case get the same
    /// key.
    /// </summary>
    public override string Key => "gamesettings:" + FilePathPattern.ToUpperInvariant() + ":" + Label;

    /// <summary>Leaves the file read-only after applying, so the game can't write the values back.</summary>
    public bool Lock { get; init; }

    public IReadOnlyList<string> ResolveFiles() => GameFiles.Resolve(FilePathPattern);

    // The first matching line's value.
    internal string Get(string text, string key)
    {
        foreach (var line in text.Split('\n'))
        {
            var m = MatchLine(line, key);
            // Only the first matching line counts, and null means the key appears on no line,
            // which callers use as "absent".
            if (m != null) return m.Groups["val"].Value;
        }

        return null;
    }

    // Replaces in place, the rest of the file untouched: writing one setting
    // by rewriting the file is exactly how users lose the rest of it.
    internal string Set(string text, string key, string value)
    {
        var lines = text.Split('\n');
        for (var n = 0; n < lines.Length; n++)
        {
            var m = MatchLine(lines[n], key);
            if (m == null) continue;

            var g = m.Groups["val"];
            // Only the span of the value group is replaced, so everything else on the line is
            // kept, including a trailing '\r' from CRLF text. For the Cod format a quoted value's
            // group includes its quotes, so the new value replaces them too. Every matching line
            // changes, not only the first.
            lines[n] = lines[n][..g.Index] + value + lines[n][(g.Index + g.Length)..];
        }

        return string.Join('\n', lines);
    }

    private Match MatchLine(string line, string key)
    {
        var re = Format switch
        {
            SettingsFormat.ValveKeyValues => Valve,
            SettingsFormat.CallOfDuty     => Cod,
            _                             => Quoted,
        };
        var m = re.Match(line);
        if (!m.Success) return null;

        var k = m.Groups["key"].Value;
        // A key with "setting." in front and the same key without it are
        // the same setting.
        if (Format == SettingsFormat.ValveKeyValues && k.StartsWith("setting.", System.StringComparison.OrdinalIgnoreCase))
        {
            // So "setting.fps_max" is compared as "fps_max", and a key given as fps_max matches
            // both spellings.
            k = k["setting.".Length..];
        }

        return k.Equals(key, System.StringComparison.OrdinalIgnoreCase) ? m : null;
    }

    public override JsonNode Capture(SystemContext s) =>
        Snap(ResolveFiles().Select(f =>
        {
            var text = s.Files.ReadText(f);
            return new FileState(f, Settings.Select(e => new SettingState(e.Key, Get(text, e.Key))).ToArray());
        }).ToArray());

    public override void Apply(SystemContext s)
    {
        var files = ResolveFiles();
        if (files.Count == 0)
        {
            throw new FileNotFoundException(Label + ": the game's settings file wasn't found. Launch the game once, then try again.");
        }

        foreach (var file in files)
        {
            var text = s.Files.ReadText(file);
            // Set only rewrites existing lines and never adds one, so a file holding none of the
            // keys would be written unchanged; this stops that case with an error.
            if (Settings.All(e => Get(text, e.Key) == null))
            {
                throw new InvalidDataException(Label + ": " + Path.GetFileName(file) + " has none of the expected settings. The game may have changed its settings file.");
            }

            foreach (var setting in Settings)
            {
                text = Set(text, setting.Key, setting.Value);
            }

            s.Files.WriteText(file, text);
            // Read-only is set only after the new text has been written.
            if (Lock) s.Files.SetReadOnly(file, true);
        }
    }

    public override void Revert(SystemContext s, JsonNode snapshot)
    {
        foreach (var state in Read<FileState[]>(snapshot) ?? [])
        {
            // A file deleted since the snapshot is skipped rather than recreated.
            if (!File.Exists(state.Path)) continue;

            var text = s.Files.ReadText(state.Path);
            foreach (var old in state.Settings)
            {
                var ours = Settings.FirstOrDefault(e => e.Key == old.Key)?.Value;
                // Only a value that is still ours goes back; one the user
                // changed since stays.
                if (old.Value != null && ours != null && Get(text, old.Key) == ours)
                {
                    text = Set(text, old.Key, old.Value);
                }
            }

            s.Files.WriteText(state.Path, text);
            if (Lock) s.Files.SetReadOnly(state.Path, false);
        }
    }

    public override bool IsApplied(SystemContext s)
    {
        var files = ResolveFiles();
        return files.Count > 0 && files.All(f =>
        {
            var text = s.Files.ReadText(f);
            var present = Settings.Where(e => Get(text, e.Key) != null).ToList();
            // Settings missing from the file are ignored: with three settings, two present and
            // both at their target values, this returns true.
            return present.Count > 0 && present.All(e => Get(text, e.Key) == e.Value);
        });
    }

    public override ChangePreview Preview(SystemContext s)
    {
        var files = ResolveFiles();
        if (files.Count == 0)
        {
            return new ChangePreview(Label, "(settings file not found: launch the game once)", $"{Settings.Length} settings", false);
        }

        // Only the first resolved file is counted, though IsApplied checks every file.
        var text = s.Files.ReadText(files[0]);
        var found = Settings.Count(e => Get(text, e.Key) != null);
        return new ChangePreview(Label, $"{found} of {Settings.Length} settings in this game's file", $"{found} settings", IsApplied(s));
    }

    private sealed record SettingState(string Key, string Value);

    private sealed record FileState(string Path, SettingState[] Settings);
}
