namespace Obderel.Api;

/// <summary>
/// The fire-and-forget event catalogue (telemetry path).
/// </summary>
public static class TelemetryEvents
{
    /// <summary>
    /// Install and Update use the same strings as UsageEvent, but they go to a separate channel.
    /// Keep the two catalogues apart even where their values match.
    /// </summary>
    public const string Install               = "install";
    public const string Update                = "update";
    public const string FirstLaunch           = "first_launch";
    public const string SignIn                = "sign_in";
    public const string AccountRegistered     = "account_registered";
    public const string Activation            = "activation";
    public const string OptimizationApplied   = "optimization_applied";
    public const string UpgradeViewed         = "upgrade_viewed";
    public const string CheckoutStarted       = "checkout_started";
    public const string CheckoutResult        = "checkout_result";
    public const string AppStart              = "app_start";
    public const string DailyActive           = "daily_active";
    public const string LinkOpened            = "link_opened";

    /// <summary>Drop signal: an event was discarded.</summary>
    public const string Dropped               = "telemetry_dropped";
}

/// <summary>
/// Terminal outcome classification of a request.
/// </summary>
public enum TelemetryOutcome
{
    /// <summary>
    /// Ok is value zero, so an uninitialised TelemetryOutcome reads as success.
    /// </summary>
    Ok,
    Disabled,
    Conflict,
    Unauthorized,
    Unknown,
    Unavailable,
    Rejected,
}

/// <summary>
/// Event names for the usage-metrics channel. Distinct from
/// <see cref="TelemetryEvents"/>.
/// </summary>
public static class UsageEvent
{
    public const string Install = "install";
    public const string Update  = "update";
    /// <summary>
    /// This is "active", not DailyActive's "daily_active". The usage channel uses its own names.
    /// </summary>
    public const string Active  = "active";
}
