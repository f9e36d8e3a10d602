/*
 * Keeps a per-tweak record of applied changes, keyed by TweakId, and mirrors it to a JSON file.
 * The constructor loads the file once. After that, Put and Remove change the in-memory dictionary
 * and rewrite the whole file under one lock. If the JSON cannot be parsed, a timestamped copy of
 * the file is kept and the journal starts empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obderel.Core.Tweaks;

public sealed record JournalEntry(
    int TweakId,
    DateTimeOffset AppliedAt,
    Dictionary<string, string>? Options,
    List<JournalStep> Steps);

public sealed class Journal
{
    /// <summary>
    /// TweakAction snapshots share these options with the journal file, so enums are written as
    /// names and null members are left out in both.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// When this is null the journal lives only in memory: Load returns an empty set and Save
    /// returns early.
    /// </summary>
    private readonly string? _path;
    private readonly Dictionary<int, JournalEntry> _entries;
    private readonly object _gate = new();

    public Journal(string? path)
    {
        _path = path;
        _entries = Load(path);
    }

    private static Dictionary<int, JournalEntry> Load(string? path)
    {
        if (path is null || !File.Exists(path))
        {
            return new();
        }

        try
        {
            string text = File.ReadAllText(path);
            var entries =
                JsonSerializer.Deserialize<List<JournalEntry>>(text, JsonOptions) ?? new();
            return entries.ToDictionary(e => e.TweakId);
        }
        catch (JsonException)
        {
            // A damaged journal must not take the app down; keep a copy and start fresh
            File.Copy(path, $"{path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}", true);
            return new();
        }
    }

    public JournalEntry? Get(int tweakId)
    {
        lock (_gate)
        {
            return _entries.GetValueOrDefault(tweakId);
        }
    }

    public IReadOnlyList<JournalEntry> All
    {
        get
        {
            lock (_gate)
            {
                // The values are copied into a new list under the lock, so callers can enumerate
                // it while other threads call Put or Remove.
                return _entries.Values.ToList();
            }
        }
    }

    public void Put(JournalEntry entry)
    {
        lock (_gate)
        {
            _entries[entry.TweakId] = entry;
            // Saving inside the lock keeps two writers from using the same temp file at once.
            Save();
        }
    }

    public void Remove(int tweakId)
    {
        lock (_gate)
        {
            _entries.Remove(tweakId);
            Save();
        }
    }

    private void Save()
    {
        if (_path is null)
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

        // Write to a temp file then move atomically so a crash mid-write can't truncate
        string tmp = _path + ".tmp";
        // Entries are sorted by TweakId so that the file's order stays the same whatever order the
        // dictionary holds them in.
        string json = JsonSerializer.Serialize(
            _entries.Values.OrderBy(e => e.TweakId).ToList(),
            JsonOptions);

        File.WriteAllText(tmp, json);
        File.Move(tmp, _path, true);
    }
}
