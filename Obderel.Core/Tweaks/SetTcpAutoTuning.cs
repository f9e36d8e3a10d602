using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Set the TCP receive-window auto-tuning level.
///
/// <para>The previous level is read and snapshotted; Revert writes it back, or "Normal" when it could not be
/// read.</para>
/// </summary>
public sealed record SetTcpAutoTuning(string Level) : TweakAction
{
    public const string ReadArguments =
        "-NoProfile -NonInteractive -Command \"(Get-NetTCPSetting -SettingName Internet).AutoTuningLevelLocal\"";

    public const string WriteArgumentsPrefix = "interface tcp set global autotuninglevel=";

    public override string Key => "tcp:autotuning";

    public override JsonNode? Capture(SystemContext s) => Snap(Read(s));

    public override void Apply(SystemContext s) => Write(s, Level);

    /// <summary>
    /// A snapshot taken when the level couldn't be read holds null, so Revert falls back to
    /// "Normal".
    /// </summary>
    public override void Revert(SystemContext s, JsonNode? snapshot) => Write(s, Read<string>(snapshot) ?? "Normal");

    private static void Write(SystemContext s, string level)
    {
        // Only the five known levels reach the netsh command line, so no arbitrary text is passed
        // through.
        if (!Levels.Contains(level, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unknown auto-tuning level: " + level);

        // netsh takes the level in lowercase.
        var result = s.Commands.Run("netsh.exe", WriteArgumentsPrefix + level.ToLowerInvariant());
        if (result.ExitCode != 0) throw new InvalidOperationException("netsh failed: " + result.Output.Trim());
    }

    /// <summary>
    /// Levels as Get-NetTCPSetting reports them; <see cref="Read"/> maps its output onto one of these.
    /// </summary>
    private static readonly string[] Levels = ["Disabled", "HighlyRestricted", "Restricted", "Normal", "Experimental"];

    private static string? Read(SystemContext s)
    {
        // The exit code is not checked here; a failed read simply yields unrecognised output.
        var output = s.Commands.Run(PowerShellPath, ReadArguments).Output.Trim();
        // Output that matches no known level, including errors or empty output, gives null, shown
        // as "(unknown)".
        return Levels.FirstOrDefault(l => l.Equals(output, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Absolute path to Windows PowerShell in the system directory.</summary>
    public static readonly string PowerShellPath = Path.Combine(
        Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// An unreadable level never equals Level, so the tweak then reports as not applied.
    /// </summary>
    public override bool IsApplied(SystemContext s)
        => string.Equals(Read(s), Level, StringComparison.OrdinalIgnoreCase);

    public override ChangePreview Preview(SystemContext s)
    {
        var current = Read(s);
        return new ChangePreview(
            "TCP receive-window auto-tuning",
            current ?? "(unknown)",
            Level,
            string.Equals(current, Level, StringComparison.OrdinalIgnoreCase));
    }
}
