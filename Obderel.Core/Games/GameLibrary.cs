/*
 * Keeps a persisted list of game executable paths. The constructor merges the current file with an
 * older location, trimming lines and keeping only non-empty ones that end in ".exe", with
 * duplicates removed regardless of case. Add and Remove change the in-memory list, and only when
 * something changed does Save rewrite the file, delete the older copies, swap in a fresh array for
 * Games and raise Changed. Because a new array replaces the old one, a reader holding a previously
 * returned Games sees no later edits.
 */
namespace Obderel.Core.Games;

public sealed class GameLibrary
{
    private readonly string _path;
    private readonly string[] _legacyPaths;
    private readonly List<string> _games;
    /// <summary>
    /// Array handed out through Games; it is replaced as a whole in Save and never edited in place.
    /// </summary>
    private string[] _snapshot;

    public GameLibrary(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "Stored", "games");
        // Older location still read on load; saving writes only the new path and deletes the old
        // file, so entries move there on the next change and a removed one stays removed.
        _legacyPaths = [Path.Combine(dataDirectory, "games")];
        _games = Load();
        _snapshot = [.. _games];
    }

    public IReadOnlyList<string> Games => _snapshot;

    public event EventHandler? Changed;

    /// <summary>
    /// The current path comes before the legacy ones, and File.Exists skips any missing file. For
    /// example, " C:\G\a.EXE " and "c:\g\a.exe" end up as one entry, and a line "notes.txt" is
    /// dropped.
    /// </summary>
    private List<string> Load() => [.. (from path in new[] { _path }.Concat(_legacyPaths)
                                        where File.Exists(path)
                                        from line in File.ReadAllLines(path)
                                        select line.Trim()
                                      into l
                                        where l.Length > 0 &&
                                        l.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                        select l).Distinct(StringComparer.OrdinalIgnoreCase)];

    public void Add(string exePath)
    {
        // Uses the same case-insensitive comparison as Load, so re-adding a path in different case
        // causes no write.
        if (_games.Contains(exePath, StringComparer.OrdinalIgnoreCase)) { return; }
        _games.Add(exePath);
        Save();
    }

    public void Remove(string exePath)
    {
        // RemoveAll drops every case-insensitive match, and a path that is not in the list
        // triggers no save or event.
        if (_games.RemoveAll(g => g.Equals(exePath, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            Save();
        }
    }

    private void Save()
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllLines(_path, _games);
        // File.Delete does nothing for a missing file, so repeated saves after the first migration
        // don't fail here.
        foreach (var legacy in _legacyPaths) File.Delete(legacy);
        _snapshot = [.. _games];
        // Raised after _snapshot is updated, so handlers reading Games see the new list.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
