using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Sets one registry value. Revert writes the captured value back, or deletes the value when it
/// was absent before.
/// </summary>
public sealed record SetRegistryValue(RegPath Path, RegValue Value) : TweakAction
{
    private const string InterfacesKey = @"Tcpip\Parameters\Interfaces\";

    /// <summary>Windows only reads this value at startup.</summary>
    public bool Restart { get; init; }

    public override string Key => "reg:" + Path.Display.ToUpperInvariant();

    public override bool NeedsRestart => Restart;

    public override JsonNode? Capture(SystemContext s) => Snap(s.Registry.Get(Path));

    public override void Apply(SystemContext s) => s.Registry.Set(Path, Value);

    public override void Revert(SystemContext s, JsonNode? snapshot)
    {
        if (Read<RegValue>(snapshot) is { } before) s.Registry.Set(Path, before);
        else s.Registry.Delete(Path);
    }

    public override bool IsApplied(SystemContext s) => Equals(s.Registry.Get(Path), Value);

    public override ChangePreview Preview(SystemContext s)
    {
        var current = s.Registry.Get(Path);
        return new ChangePreview(Path.Display, current?.ToString() ?? "(not set)", Value.ToString(), Equals(current, Value));
    }

    /// <summary>
    /// True for a value under <c>Tcpip\Parameters\Interfaces\{id}</c> whose interface is not one of
    /// <paramref name="activeInterfaceIds"/>: an adapter that is unplugged now, not a drifted value.
    /// </summary>
    public bool IsOnInterfaceOutside(IReadOnlyCollection<string> activeInterfaceIds)
    {
        var at = Path.Key.IndexOf(InterfacesKey, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return false;
        var id = Path.Key[(at + InterfacesKey.Length)..].Split('\\')[0];
        return !activeInterfaceIds.Contains(id, StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>Deletes one registry value; Revert writes back the value it had.</summary>
public sealed record DeleteRegistryValue(RegPath Path) : TweakAction
{
    public override string Key => "regdel:" + Path.Display.ToUpperInvariant();

    public override JsonNode? Capture(SystemContext s) => Snap(s.Registry.Get(Path));

    public override void Apply(SystemContext s) => s.Registry.Delete(Path);

    public override void Revert(SystemContext s, JsonNode? snapshot)
    {
        if (Read<RegValue>(snapshot) is { } before) s.Registry.Set(Path, before);
    }

    public override bool IsApplied(SystemContext s) => s.Registry.Get(Path) is null;

    public override ChangePreview Preview(SystemContext s)
    {
        var current = s.Registry.Get(Path);
        return new ChangePreview(Path.Display, current?.ToString() ?? "(not set)", "(removed)", current is null);
    }
}

/// <summary>
/// One <c>Name=Value;</c> pair of Windows' DirectX graphics settings
/// (<c>DirectXUserGlobalSettings</c>). The other pairs in the value are kept as they are.
/// </summary>
public sealed record MergeDxGlobalSetting(string Label, string Name, string Value) : TweakAction
{
    private static readonly RegPath Settings = new(Hive.CurrentUser,
        @"Software\Microsoft\DirectX\UserGpuPreferences", "DirectXUserGlobalSettings");

    public override string Key => "dxglobal:" + Name;

    /// <summary>The pair's value before, or null when the pair was absent.</summary>
    public override JsonNode? Capture(SystemContext s) => Snap(Get(s));

    public override void Apply(SystemContext s) => Write(s, Value);

    public override void Revert(SystemContext s, JsonNode? snapshot) => Write(s, Read<string>(snapshot));

    public override bool IsApplied(SystemContext s) => Get(s) == Value;

    public override ChangePreview Preview(SystemContext s)
    {
        var current = Get(s);
        return new ChangePreview("DirectX: " + Label, current ?? "(not set)", Value, current == Value);
    }

    private string? Get(SystemContext s)
        => Pairs(s).FirstOrDefault(p => p.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)).Value;

    private static List<(string Name, string Value)> Pairs(SystemContext s)
        => (s.Registry.Get(Settings)?.Text ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2))
            .Select(p => (p[0], p.Length > 1 ? p[1] : ""))
            .ToList();

    /// <summary>Sets the pair, or removes it for null; a value left with no pairs is deleted.</summary>
    private void Write(SystemContext s, string? value)
    {
        var pairs = Pairs(s);
        var at = pairs.FindIndex(p => p.Name.Equals(Name, StringComparison.OrdinalIgnoreCase));
        if (value is null) { if (at >= 0) pairs.RemoveAt(at); }
        else if (at >= 0) pairs[at] = (Name, value);
        else pairs.Add((Name, value));

        if (pairs.Count == 0) s.Registry.Delete(Settings);
        else s.Registry.Set(Settings, RegValue.Str(string.Concat(pairs.Select(p => p.Name + "=" + p.Value + ";"))));
    }
}
