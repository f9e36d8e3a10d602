using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// A kernel anti-cheat whose effect depends on a global Windows setting.
/// </summary>
public sealed record AntiCheatConflict(string Name, string Effect);

/// <summary>
/// Detects kernel anti-cheats whose behavior depends on the Memory integrity setting.
///
/// Riot Vanguard's on-demand mode and FACEIT depend on HVCI being on. Presence of their
/// service keys shows it is installed; this does not establish that the current setting is unsafe.
/// </summary>
public static class AntiCheatGuard
{
    /// <summary>
    /// The trailing backslash is required because service names are appended directly to form the
    /// key path.
    /// </summary>
    private const string Services = @"SYSTEM\CurrentControlSet\Services\";

    /// <summary>
    /// Returns anti-cheat integrations that match the observed installation and proposed hypervisor change.
    /// </summary>
    public static IReadOnlyList<AntiCheatConflict> MemoryIntegrityConflicts(SystemContext s)
    {
        // A service counts as installed if any one of its alternative key names exists under HKLM.
        // Presence alone is checked, not whether the service is running or enabled.
        bool Has(params string[] names) => names.Any(n => s.Registry.KeyExists(Hive.LocalMachine, Services + n));
        List<AntiCheatConflict> found = [];
        // Each product is added at most once, however many of its keys exist. With no matches the
        // list is empty, never null.
        if (Has("vgk", "vgc"))
            found.Add(new("Riot Vanguard (VALORANT, League of Legends)",
                "Its on-demand mode, which only runs the anti-cheat while you play, needs Memory integrity on. With it off, Vanguard runs from every startup instead."));
        if (Has("FACEIT", "FACEITService"))
            found.Add(new("FACEIT Anti-Cheat", "It checks Windows' security settings before matches and may ask you to turn Memory integrity back on."));
        return found;
    }
}
