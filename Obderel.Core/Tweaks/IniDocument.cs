namespace Obderel.Core.Tweaks;

/// <summary>
/// An INI file edited line by line: changing one key rewrites that one line
/// and leaves the rest of the file, comments and all, as it was. The line
/// ending is the file's own.
/// </summary>
public sealed class IniDocument
{
    private readonly List<string> _lines = [];
    private string _newline = "\r\n";

    public static IniDocument Parse(string text)
    {
        // A file with no line break at all gets CRLF.
        var doc = new IniDocument { _newline = text.Contains("\r\n") ? "\r\n" : text.Contains('\n') ? "\n" : "\r\n" };
        doc._lines.AddRange(text.Replace("\r\n", "\n").Split('\n'));
        // A file ends in its newline, and that isn't a line of its own.
        if (doc._lines.Count > 0 && doc._lines[^1].Length == 0) doc._lines.RemoveAt(doc._lines.Count - 1);
        return doc;
    }

    public string Get(string section, string key)
    {
        var (from, to) = FindSection(section);
        if (from < 0) return null;
        for (var j = from + 1; j < to; j++)
        {
            if (TryKey(_lines[j], out var k, out var v) && k.Equals(key, StringComparison.OrdinalIgnoreCase)) return v;
        }
        return null;
    }

    /// <summary>
    /// Sets a key by rewriting its line. A section that isn't there is added
    /// at the end of the file.
    /// </summary>
    public void Set(string section, string key, string value)
    {
        var (from, to) = FindSection(section);
        if (from < 0)
        {
            if (_lines.Count > 0 && _lines[^1].Trim().Length != 0) _lines.Add("");
            _lines.Add("[" + section + "]");
            _lines.Add(key + "=" + value);
            return;
        }

        for (var j = from + 1; j < to; j++)
        {
            if (TryKey(_lines[j], out var k, out _) && k.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // The line is rebuilt as key=value, so spacing around '=' and anything after the
                // value on that line are lost.
                _lines[j] = k + "=" + value;
                return;
            }
        }

        // A missing key goes in after the section's last key, not after its
        // trailing blank lines.
        var at = to;
        while (at - 1 > from && _lines[at - 1].Trim().Length == 0) at--;
        _lines.Insert(at, key + "=" + value);
    }

    public void Remove(string section, string key)
    {
        var (from, to) = FindSection(section);
        if (from < 0) return;

        var removed = false;
        // Walking backwards keeps earlier indexes valid as lines are removed, and removes every
        // duplicate of the key.
        for (var j = to - 1; j > from; j--)
        {
            if (!TryKey(_lines[j], out var k, out _) || !k.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            _lines.RemoveAt(j);
            to--;
            removed = true;
        }

        // A section left with only blank lines goes whole.
        if (!removed || _lines.Skip(from + 1).Take(to - from - 1).Any(l => l.Trim().Length != 0)) return;
        // The header goes too: the range runs from the header up to, not including, the next
        // section.
        _lines.RemoveRange(from, to - from);
        // One blank line just before the removed section goes with it, undoing the separator Set
        // adds.
        if (from > 0 && from - 1 < _lines.Count && _lines[from - 1].Trim().Length == 0) _lines.RemoveAt(from - 1);
    }

    // (header line, one past the section's last line); section -1 when absent.
    private (int From, int To) FindSection(string section)
    {
        var at = -1;
        for (var j = 0; j < _lines.Count; j++)
        {
            var t = _lines[j].Trim();
            if (!t.StartsWith('[') || !t.EndsWith(']')) continue;
            // Stops at the first header after the one found; a later section of the same name is
            // never seen.
            if (at >= 0) return (at, j);
            if (t[1..^1].Equals(section, StringComparison.OrdinalIgnoreCase)) at = j;
        }
        return (at, _lines.Count);
    }

    // The key and value of a `key=value` line; false for a blank line, a
    // comment (#, ;, !, +, -, .) or a section header.
    private static bool TryKey(string line, out string key, out string value)
    {
        key = value = "";
        var t = line.TrimStart();
        if (t.Length == 0 || t[0] is '#' or ';' or '!' or '+' or '-' or '.' or '[') return false;
        var eq = t.IndexOf('=');
        // A line starting with '=' has no key and is skipped.
        if (eq <= 0) return false;
        key = t[..eq].Trim();
        // The value is kept untrimmed after '=', trailing spaces and all.
        value = t[(eq + 1)..];
        return true;
    }

    public override string ToString() => string.Join(_newline, _lines) + _newline;
}
