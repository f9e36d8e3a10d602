using System.Linq;
using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>Boot-loader setting via <c>bcdedit /set</c>; it changes boot policy, so it needs a
/// reboot (hence <see cref="NeedsRestart"/>).</summary>
public sealed record SetBcdValue(string Element, string? Value) : TweakAction
{
    /// <summary>
    /// Lower-casing keeps the key stable across element spellings that bcdedit treats alike.
    /// </summary>
    public override string Key => "bcd:" + Element.ToLowerInvariant();
    public override bool NeedsRestart => true;

    public override JsonNode Capture(SystemContext s) => Snap(Read(s));

    public override void Apply(SystemContext s) => Write(s, Value);

    /// <summary>
    /// A null snapshot means the element was not set, so revert deletes it.
    /// </summary>
    public override void Revert(SystemContext s, JsonNode snapshot) => Write(s, Read<string>(snapshot));

    private void Write(SystemContext s, string? value)
    {
        // A null value deletes the element rather than setting it.
        var r = value is null
            ? s.Commands.Run("bcdedit.exe", $"/deletevalue {{current}} {Checked(Element)}")
            : s.Commands.Run("bcdedit.exe", $"/set {{current}} {Checked(Element)} {Checked(value)}");
        // Deleting a value that isn't there (revert toward "not set") is fine; a failed set, or a
        // failed delete that left the value in place, isn't.
        if (r.ExitCode != 0 && (value is not null || Read(s) is not null))
            throw new InvalidOperationException("bcdedit failed: " + r.Output.Trim());
    }

    /// <summary>Allows only a single bcdedit token, so no extra arguments can be slipped in.</summary>
    private static string Checked(string arg) =>
        arg.Any(c => char.IsWhiteSpace(c) || c == '"')
            ? throw new InvalidOperationException("Invalid bcdedit argument: " + arg)
            : arg;

    /// <summary>
    /// Returns the element's text from "/enum {current}", or null when it is absent; the first
    /// whitespace-separated word is the name and the rest is the value.
    /// </summary>
    private string? Read(SystemContext s)
    {
        foreach (var line in s.Commands.Run("bcdedit.exe", "/enum {current}").Output.Split('\n'))
        {
            // The split limit of 2 keeps values that contain spaces whole.
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && parts[0].Equals(Element, StringComparison.OrdinalIgnoreCase))
                return parts[1];
        }
        return null;
    }

    /// <summary>
    /// Both null counts as applied, so a delete tweak is in effect when the element is absent.
    /// </summary>
    public override bool IsApplied(SystemContext s) => string.Equals(Read(s), Value, StringComparison.OrdinalIgnoreCase);

    public override ChangePreview Preview(SystemContext s)
    {
        var cur = Read(s);
        return new ChangePreview($"Boot setting {Element}", cur ?? "(not set)", Value ?? "(not set)",
            string.Equals(cur, Value, StringComparison.OrdinalIgnoreCase));
    }
}
