using System.IO;

namespace Obderel.Core.Tweaks;

/// Shared by the game-settings actions and the presets: which files on this
/// machine a pattern means.
internal static class GameFiles
{
    public static IReadOnlyList<string> Resolve(string pattern)
    {
        var expanded = Environment.ExpandEnvironmentVariables(pattern)!;
        // Without a '*' the pattern is one exact path, listed only if it exists.
        if (!expanded.Contains('*')) return File.Exists(expanded) ? [expanded] : [];

        var i = expanded.IndexOf('*');
        var root = Path.GetDirectoryName(expanded[..i]);
        // The '*' stands for exactly one directory level: everything after the separator that
        // follows it is the path inside each subdirectory of root.
        var rest = expanded[(expanded.IndexOf(Path.DirectorySeparatorChar, i) + 1)..];
        return Directory.Exists(root)
            ? Directory.GetDirectories(root).Select(d => Path.Combine(d, rest)).Where(File.Exists).ToList()
            : [];
    }
}
