using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obderel.Api;

/// <summary>One launch report: the install id, the event kind, the app version and the OS version.</summary>
public sealed record UsagePing(
    [property: JsonPropertyName("installId")] string InstallId,
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("os")] string? OsVersion);

/// <summary>The persisted seams between launches: the stable pseudonymous install id (a GUID, born
/// at first launch) and the last reported version/day - what lets the next launch tell
/// install/update/active apart without logging anything else.</summary>
public sealed class UsageState
{
    public string InstallId { get; set; } = "";
    public string? ReportedVersion { get; set; }
    public DateOnly? ReportedDay { get; set; }
}

/// <summary>
/// What to send on this launch (launch-only, at most once per version + once per day):
/// install = first launch ever, update = version changed, active = a new day. Pure and
/// seam-driven so every branch is unit-testable.
/// </summary>
public static class UsageTracker
{
    public static UsagePing? Next(UsageState state, string version, string? osVersion, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The order of checks matters: a version change reports update even on a new day, so each
        // launch sends at most one ping.
        string? evt = state.ReportedVersion is null ? UsageEvent.Install
            : state.ReportedVersion != version ? UsageEvent.Update
            : state.ReportedDay != today ? UsageEvent.Active
            : null;
        return evt is null ? null : new UsagePing(state.InstallId, evt, version, osVersion);
    }

    public static void MarkSent(UsageState state, UsagePing ping, DateOnly today)
    {
        state.ReportedVersion = ping.Version;
        // The day is recorded with every ping, so an install or update also counts as that day's
        // activity and no separate active ping follows.
        state.ReportedDay = today;
    }

    /// <summary>Load usage.json; a missing or corrupt file yields a fresh identity (a corrupt seam
    /// counts as a first launch - that launch reports "install" rather than crash).</summary>
    public static UsageState Load(string path)
    {
        try
        {
            if (File.Exists(path)
                && JsonSerializer.Deserialize<UsageState>(File.ReadAllText(path)) is { InstallId.Length: > 0 } saved)
                return saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt or unreadable seam is treated as a first launch: the launch reports
            // "install" with a fresh identity.
        }
        // The fresh id uses the 32-hex "N" format, the length TelemetryState.Load accepts for
        // reuse as InstanceId.
        return new UsageState { InstallId = Guid.NewGuid().ToString("N") };
    }

    public static void Save(string path, UsageState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is written in place, so a crash mid-write can leave a corrupt file that the
        // next Load treats as a first launch.
        File.WriteAllText(path, JsonSerializer.Serialize(state));
    }
}

/// <summary>How a checkout ended.</summary>
public enum CheckoutStatus { Completed, Cancelled, TimedOut, Failed }
