using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Checksum offload globally. Kept separate from the TCP globals so it can be
/// switched on or off on its own, without touching the rest of the pack.
/// </summary>
public sealed record SetTaskOffload(bool Enabled) : TweakAction
{
    /// <summary>
    /// The write prefix below is what the simulator matches on, so both strings must stay in step
    /// with it.
    /// </summary>
    public const string ReadArguments =
        "-NoProfile -NonInteractive -Command \"(Get-NetOffloadGlobalSetting).TaskOffload\"";

    public const string WriteArgumentsPrefix = "interface ip set global taskoffload=";

    public override string Key => "net:taskoffload";

    public override System.Text.Json.Nodes.JsonNode Capture(SystemContext s) => Snap(Read(s));

    public override void Apply(SystemContext s) => Write(s, Enabled);

    public override void Revert(SystemContext s, System.Text.Json.Nodes.JsonNode snapshot)
    {
        // A null snapshot, meaning the state was unknown at capture time, leaves the setting
        // untouched.
        if (Read<bool?>(snapshot) is { } before) Write(s, before);
    }

    private static void Write(SystemContext s, bool enabled)
    {
        var result = s.Commands.Run("netsh.exe", WriteArgumentsPrefix + (enabled ? "enabled" : "disabled"));
        if (result.ExitCode != 0)
            throw new InvalidOperationException("netsh failed: " + result.Output.Trim());
    }

    // Get-NetOffloadGlobalSetting answers in words, where the netsh write takes
    // "enabled"/"disabled". Returns null for anything it cannot classify rather
    // than guessing, so a locale or build that words it differently reads back as
    // unknown instead of as the opposite of the truth.
    private static bool? Read(SystemContext s)
        => s.Commands.Run(SetTcpAutoTuning.PowerShellPath, ReadArguments).Output.Trim().ToLowerInvariant() switch
        {
            "enabled" => true,
            "disabled" => false,
            _ => null,
        };

    /// <summary>
    /// An unknown read (null) never equals Enabled, so an unclassifiable answer reports not
    /// applied.
    /// </summary>
    public override bool IsApplied(SystemContext s) => Read(s) == Enabled;

    public override ChangePreview Preview(SystemContext s)
    {
        static string Show(bool? on) => on switch { true => "On", false => "Off", null => "(unknown)" };
        var current = Read(s);
        // Compares the single read rather than calling IsApplied, so the preview runs PowerShell
        // once.
        return new("Network task offload", Show(current), Show(Enabled), current == Enabled);
    }
}
