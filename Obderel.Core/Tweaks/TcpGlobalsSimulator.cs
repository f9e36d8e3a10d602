using System.Globalization;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// The globals the tweak pack manages, and the netsh/PowerShell reads it performs.
///
/// A simulator that implements the reads and writes makes the network tweaks
/// testable end to end, the same as the registry fake.
/// </summary>
public sealed class TcpGlobalsSimulator
{
    /// <summary>The current settings, in the order SetTcpGlobals.Read returns them.</summary>
    public string[] Values { get; } = ["Disabled", "Allowed", "Disabled", "4", "CUBIC", "Enabled"];
    /// <summary>
    /// Holds the word form the PowerShell read returns, not the lower-case netsh token.
    /// </summary>
    public string TaskOffload { get; set; } = "Enabled";
    /// <summary>
    /// Starts at SetDefaultHopLimit.WindowsDefault's value, 128.
    /// </summary>
    public int HopLimit { get; set; } = SetDefaultHopLimit.WindowsDefault;

    /// <summary>Null for any command this fake does not own, so it composes behind one that does.</summary>
    public CommandResult? TryRun(string arguments)
    {
        // Reads are matched on the exact argument string, so any change to ReadArguments must keep
        // them identical.
        if (arguments == SetDefaultHopLimit.ReadArguments)
            return new CommandResult(0, HopLimit.ToString(CultureInfo.InvariantCulture) + "\r\n");
        if (arguments.StartsWith(SetDefaultHopLimit.WriteArgumentsPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // int.Parse throws on a non-numeric tail, surfacing a bad write in tests instead of
            // storing it.
            HopLimit = int.Parse(arguments[SetDefaultHopLimit.WriteArgumentsPrefix.Length..], CultureInfo.InvariantCulture);
            return new CommandResult(0, "Ok.");
        }

        if (arguments == SetTaskOffload.ReadArguments)
            return new CommandResult(0, TaskOffload + "\r\n");
        if (arguments.StartsWith(SetTaskOffload.WriteArgumentsPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Any token other than "disabled" is stored as Enabled.
            TaskOffload = arguments[SetTaskOffload.WriteArgumentsPrefix.Length..] == "disabled"
                ? "Disabled" : "Enabled";
            return new CommandResult(0, "Ok.");
        }

        // Output ends in "\r\n" like the real process, so the production Trim is exercised.
        if (arguments == SetTcpGlobals.ReadArguments)
            return new CommandResult(0, string.Join('|', Values) + "\r\n");

        if (arguments.StartsWith(SetTcpGlobals.SupplementalPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Stored as sent, lower-cased by Token, while the defaults are mixed case; reads
            // compare ignoring case.
            Values[4] = arguments[SetTcpGlobals.SupplementalPrefix.Length..];
            return new CommandResult(0, "Ok.");
        }

        // Checked after the supplemental prefix, which shares its "interface tcp set " start, so a
        // supplemental write never reaches this loop.
        if (!arguments.StartsWith(SetTcpGlobals.GlobalPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var wrote = false;
        foreach (var parameter in arguments[SetTcpGlobals.GlobalPrefix.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = parameter.Split('=', 2);
            var i = kv[0].ToLowerInvariant() switch
            {
                "ecncapability" => 0,
                "timestamps" => 1,
                "nonsackrttresiliency" => 2,
                "maxsynretransmissions" => 3,
                "rsc" => 5,
                _ => -1,
            };
            // Unknown keys and parameters without "=" are ignored rather than failing the command.
            if (i < 0 || kv.Length != 2) continue;
            Values[i] = kv[1];
            wrote = true;
        }

        // A global command that set nothing returns null, letting a composed fake try it.
        return wrote ? new CommandResult(0, "Ok.") : null;
    }
}
