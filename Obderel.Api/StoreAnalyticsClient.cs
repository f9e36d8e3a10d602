using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Obderel.Api;

/// <summary>
/// Partner Center's Analytics API for an app's Microsoft Store listing: number of acquisitions (installs) per day.
///
/// Auth is an Azure AD client-credentials grant against the Partner Center resource, using the
/// Client ID and Key, tenant-scoped. The resulting bearer is then sent on
/// https://manage.devcenter.microsoft.com/v1.0/my/analytics/*.
/// </summary>
public sealed class StoreAnalyticsClient
{
    private readonly HttpClient http;
    private readonly StoreCredentials credentials;

    private const string Resource = "https://manage.devcenter.microsoft.com";
    private const string AnalyticsBase = Resource + "/v1.0/my/analytics/";

    private string? _token;
    private DateTime _tokenExpires;

    public StoreAnalyticsClient(HttpClient http, StoreCredentials credentials)
    {
        this.http = http;
        this.credentials = credentials;
    }

    /// <summary>
    /// Acquisitions per day for one app over the window, dates inclusive and zero-filled, in ascending
    /// order — one <see cref="DailyCount"/> per calendar day even where Microsoft returns no row.
    /// </summary>
    public async Task<IReadOnlyList<DailyCount>> GetDailyAcquisitionsAsync(string storeId, DateOnly start, DateOnly end, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);

        var rows = new List<DailyCount>();

        var url = AnalyticsBase + "appacquisitions" +
                  $"?applicationId={Uri.EscapeDataString(storeId)}" +
                  $"&startDate={start:yyyy-MM-dd}&endDate={end:yyyy-MM-dd}" +
                  "&aggregationLevel=day&groupby=date&top=10000";

        while (url != null)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(ct).ConfigureAwait(false));

            using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                throw new ApiException($"Store analytics returned HTTP {(int)res.StatusCode} for {storeId}: {Shorten(body)}");

            var (page, next) = ParsePage(body);
            rows.AddRange(page);

            // A next link may come back absolute or relative; a relative one is joined to the
            // analytics base with its leading slash removed, so the path is not doubled.
            url = next == null ? null
                : Uri.IsWellFormedUriString(next, UriKind.Absolute) ? next : AnalyticsBase + next.TrimStart('/');
        }

        return FillDays(rows, start, end);
    }

    private async Task<string> TokenAsync(CancellationToken ct)
    {
        // The token is cached per instance and shared by every page request until it nears expiry.
        if (_token != null && DateTime.UtcNow < _tokenExpires) return _token;

        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = credentials.ClientId,
            ["client_secret"] = credentials.ClientSecret,
            ["resource"] = Resource
        });

        using var res = await http.PostAsync($"https://login.microsoftonline.com/{Uri.EscapeDataString(credentials.TenantId)}/oauth2/token", form, ct).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            throw new ApiException($"Sign-in to Partner Center failed (HTTP {(int)res.StatusCode}): {Shorten(body)}");

        using var doc = JsonDocument.Parse(body);
        _token = doc.RootElement.GetProperty("access_token").GetString()
                 ?? throw new ApiException("Sign-in returned no access token.");

        // A missing or non-numeric expires_in is taken as 3600 seconds.
        var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var e) && double.TryParse(e.ToString(), CultureInfo.InvariantCulture, out var s) ? s : 3600;
        // Renews two minutes before the stated expiry, so a token close to expiring is not sent;
        // with expires_in 3600 it is reused for 3480 seconds.
        _tokenExpires = DateTime.UtcNow.AddSeconds(expiresIn - 120);
        return _token;
    }

    /// <summary>
    /// Parses a page of the Partner Center analytics JSON envelope: { Value: [ {date, acquisitionQuantity}, … ], @nextLink? }.
    /// </summary>
    internal static (List<DailyCount> Rows, string? NextLink) ParsePage(string json)
    {
        using var doc = JsonDocument.Parse(json);

        var rows = new List<DailyCount>();
        if (doc.RootElement.TryGetProperty("Value", out var value) && value.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in value.EnumerateArray())
            {
                // A row with no date or an unparseable one is dropped rather than failing the
                // page.
                if (!row.TryGetProperty("date", out var d) || !DateTime.TryParse(d.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    continue;

                // A missing or non-integer quantity counts as zero, so the day still appears.
                var count = row.TryGetProperty("acquisitionQuantity", out var q) && q.TryGetInt64(out var n) ? n : 0;
                rows.Add(new DailyCount(DateOnly.FromDateTime(date), count));
            }
        }

        string? nextLink = doc.RootElement.TryGetProperty("@nextLink", out var nl) && nl.ValueKind == JsonValueKind.String
            ? nl.GetString() : null;

        // A blank next link ends paging the same way as a missing one.
        return (rows, string.IsNullOrWhiteSpace(nextLink) ? null : nextLink);
    }

    /// <summary>Fills a day in the window that Partner Center omitted with a zero count, ascending.</summary>
    public static IReadOnlyList<DailyCount> FillDays(IEnumerable<DailyCount> rows, DateOnly start, DateOnly end)
    {
        // Rows for the same date, possibly from different pages, are summed into one count per
        // day.
        var byDay = rows.GroupBy(r => r.Date).ToDictionary(g => g.Key, g => g.Sum(r => r.Count));

        var days = new List<DailyCount>();
        // Both ends are inclusive; when start is after end the list is empty.
        for (var d = start; d <= end; d = d.AddDays(1))
            days.Add(new DailyCount(d, byDay.GetValueOrDefault(d)));
        return days;
    }

    /// <summary>
    /// The headline acquisition figures for a window of days: the total, the average per day, the average
    /// of the last seven days, and the change of the last seven days against the seven before them in percent.
    /// The change is <c>null</c> when there is no full earlier week with acquisitions to compare against.
    /// </summary>
    public static AcquisitionSummary Summarize(IReadOnlyList<DailyCount> days)
    {
        // An empty window gives all zeros and no change, which also keeps the average from
        // dividing by zero.
        if (days.Count == 0) return new AcquisitionSummary(0, 0, 0, null);

        var total = days.Sum(d => d.Count);
        var lastWeek = days.TakeLast(7).ToList();
        // Skipping the last seven days leaves the seven before them; with fewer than fourteen days
        // this week is short and no change is given.
        var priorWeek = days.SkipLast(7).TakeLast(7).ToList();

        // Example: last week 140, prior week 100 gives (140 - 100) * 100 / 100 = 40 percent; a
        // prior week summing to zero gives null rather than dividing by zero.
        double? change = priorWeek.Count == 7 && priorWeek.Sum(d => d.Count) > 0
            ? (lastWeek.Sum(d => d.Count) - priorWeek.Sum(d => d.Count)) * 100.0 / priorWeek.Sum(d => d.Count)
            : null;

        return new AcquisitionSummary(total, (double)total / days.Count, lastWeek.Average(d => d.Count), change);
    }

    /// <summary>
    /// Error bodies are cut to 300 characters so exception messages stay readable.
    /// </summary>
    private static string Shorten(string body) => body.Length <= 300 ? body : body[..300] + "…";
}
