using System.Globalization;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// The full set of global tcp parameters this project ever manages, taken
/// together as one Windows concept. They share this record, are captured and
/// restored as a unit, and a write that fails throws instead of carrying on
/// with the rest.
/// </summary>
public sealed record SetTcpGlobals(
    string Ecn,
    string Timestamps,
    string NonSackRttResiliency,
    int MaxSynRetransmissions,
    string CongestionProvider,
    string Rsc) : TweakAction
{
    /// <summary>
    /// Reads every managed global in one PowerShell round trip, in the same
    /// order as the record, joined with "|" the way the apply-class reads are.
    /// One process instead of six.
    /// </summary>
    public const string ReadArguments =
        "-NoProfile -NonInteractive -Command \"$t = Get-NetTCPSetting -SettingName Internet; $o = Get-NetOffloadGlobalSetting; '{0}|{1}|{2}|{3}|{4}|{5}' -f $t.EcnCapability, $t.Timestamps, $t.NonSackRttResiliency, $t.MaxSynRetransmissions, $t.CongestionProvider, $o.ReceiveSegmentCoalescing\"";

    /// <summary>
    /// The simulator matches writes by these prefixes, so changing either string changes what the
    /// fake recognises.
    /// </summary>
    public const string GlobalPrefix = "interface tcp set global ";
    public const string SupplementalPrefix = "interface tcp set supplemental template=internet congestionprovider=";

    /// <summary>
    /// Same order as the read output, so index i in Wanted pairs with index i from Read;
    /// MaxSynRetransmissions is formatted invariantly so 4 compares equal to "4".
    /// </summary>
    private string[] Wanted => [Ecn, Timestamps, NonSackRttResiliency,
        MaxSynRetransmissions.ToString(CultureInfo.InvariantCulture), CongestionProvider, Rsc];

    public override string Key => "tcp:globals";

    public override System.Text.Json.Nodes.JsonNode Capture(SystemContext s)
        => Snap(Read(s));

    public override void Apply(SystemContext s) => Write(s, Wanted);

    public override void Revert(SystemContext s, System.Text.Json.Nodes.JsonNode snapshot)
    {
        // A snapshot that did not capture all six values is skipped rather than written partially.
        var v = Read<string[]>(snapshot);
        if (v is { Length: 6 }) Write(s, v);
    }

    private static void Write(SystemContext s, string[] v)
    {
        // Index 4, the congestion provider, is left out here because netsh sets it through the
        // supplemental template, not the global command.
        Run(s, $"{GlobalPrefix}ecncapability={Token(v[0])} timestamps={Token(v[1])} " +
               $"nonsackrttresiliency={Token(v[2])} maxsynretransmissions={Token(v[3])} rsc={Token(v[5])}");
        // Runs only after the global write succeeded, since a failure in Run throws first.
        Run(s, SupplementalPrefix + Token(v[4]));
    }

    private static void Run(SystemContext s, string arguments)
    {
        var result = s.Commands.Run("netsh.exe", arguments);
        if (result.ExitCode != 0)
            throw new InvalidOperationException("netsh failed: " + result.Output.Trim());
    }

    // Values go to netsh trimmed and lower-cased, whatever case they were read
    // or configured in.
    private static string Token(string value) => value.Trim().ToLowerInvariant();

    private static string[]? Read(SystemContext s)
    {
        // Any output that is not six non-empty fields reads as null, so a partial or failed read
        // is never treated as a value.
        var text = s.Commands.Run(SetTcpAutoTuning.PowerShellPath, ReadArguments).Output.Trim();
        var parts = text.Split('|');
        return parts.Length == 6 && parts.All(p => p.Length > 0) ? parts : null;
    }

    public override bool IsApplied(SystemContext s)
    {
        var v = Read(s);
        // Comparison ignores case because the read returns words like "Enabled" while writes send
        // them lower-cased.
        return v is not null && v.Zip(Wanted).All(static p => string.Equals(p.First, p.Second, StringComparison.OrdinalIgnoreCase));
    }

    public override ChangePreview Preview(SystemContext s)
    {
        static string Show(string[] v)
            => $"ECN {v[0]}, timestamps {v[1]}, non-SACK resiliency {v[2]}, SYN retries {v[3]}, {v[4]}, RSC {v[5]}";

        var v = Read(s);
        // Passes IsApplied, which reads the settings a second time.
        return new("TCP global settings", v is null ? "(unknown)" : Show(v), Show(Wanted), IsApplied(s));
    }
}
