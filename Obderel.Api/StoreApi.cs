namespace Obderel.Api;

/// <summary>
/// The tenant, the app registration and its secret for the store.
/// </summary>
public sealed record StoreCredentials(
    string TenantId,
    string ClientId,
    string ClientSecret);

/// <summary>
/// A count for one date.
/// </summary>
public sealed record DailyCount(DateOnly Date, long Count);

/// <summary>
/// Acquisition counters over a period.
/// </summary>
public sealed record AcquisitionSummary(
    long Total,
    double PerDay,
    double Last7PerDay,
    double? Change7Percent);
