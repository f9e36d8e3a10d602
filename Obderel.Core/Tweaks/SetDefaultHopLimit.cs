/*
 * Reads the machine's default IPv4 hop limit through PowerShell and sets it through netsh. Capture
 * stores the value read before Apply, so Revert can write it back. IsApplied and Preview each read
 * the live value again. A read that can't be parsed yields null, which Revert skips and Preview
 * shows as unknown.
 */
using System.Globalization;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// The default TTL stamped on packets this machine sends.
///
/// 128 is Windows' own default. Reverting restores the value captured before
/// the change was applied.
/// </summary>
public sealed record SetDefaultHopLimit(int Value) : TweakAction
{
    public const int WindowsDefault = 128;

    public const string ReadArguments =
        "-NoProfile -NonInteractive -Command \"(Get-NetIPv4Protocol).DefaultHopLimit\"";

    public const string WriteArgumentsPrefix = "interface ipv4 set global defaultcurhoplimit=";

    public override string Key => "net:hoplimit";

    public override System.Text.Json.Nodes.JsonNode Capture(SystemContext s) => Snap(Read(s));

    public override void Apply(SystemContext s) => Write(s, Value);

    public override void Revert(SystemContext s, System.Text.Json.Nodes.JsonNode snapshot)
    {
        // A snapshot without a number leaves the setting untouched instead of writing a guess.
        if (Read<int?>(snapshot) is { } before) Write(s, before);
    }

    internal static void Write(SystemContext s, int value)
    {
        var result = s.Commands.Run("netsh.exe",
            WriteArgumentsPrefix + value.ToString(CultureInfo.InvariantCulture));
        // A non-zero netsh exit throws with the trimmed output, so a failed Apply or Revert is
        // reported.
        if (result.ExitCode != 0)
            throw new InvalidOperationException("netsh failed: " + result.Output.Trim());
    }

    /// <summary>
    /// Output is trimmed first, so "128\r\n" parses as 128; NumberStyles.None makes "-1" or "1,280"
    /// read as null.
    /// </summary>
    private static int? Read(SystemContext s)
        => int.TryParse(s.Commands.Run(SetTcpAutoTuning.PowerShellPath, ReadArguments).Output.Trim(),
                        NumberStyles.None, CultureInfo.InvariantCulture, out var v)
            ? v : null;

    /// <summary>
    /// A null read never equals Value, so an unreadable setting counts as not applied.
    /// </summary>
    public override bool IsApplied(SystemContext s) => Read(s) == Value;

    public override ChangePreview Preview(SystemContext s)
    {
        var current = Read(s);
        return new("Default TTL (hop limit of packets sent)",
            current is { } c ? c.ToString(CultureInfo.InvariantCulture) : "(unknown)",
            Value.ToString(CultureInfo.InvariantCulture),
            current == Value);
    }
}
