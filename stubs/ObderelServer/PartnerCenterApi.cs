/*
 * Tokens and acquisitions come only from what StubState holds, paged by StubState.PageSize with a
 * relative nextLink that carries the next skip.
 */
using System.Globalization;

namespace Obderel.Stubs;

/// <summary>
/// Partner Center for the store analytics: a client-credentials token at
/// <c>/{tenant}/oauth2/token</c> and the daily acquisitions of an app at
/// <c>/v1.0/my/analytics/appacquisitions</c>, in pages of <see cref="StubState.PageSize"/> rows
/// chained by <c>@nextLink</c>, from the rows it is given.
/// </summary>
public static class PartnerCenterApi
{
    public static void Map(WebApplication app, StubState state)
    {
        app.MapPost("/{tenant}/oauth2/token", async (string tenant, HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials"
                || !state.StoreClients.TryGetValue(form["client_id"].ToString(), out var client)
                || client.Secret != form["client_secret"] || client.Tenant != tenant)
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            var token = Guid.NewGuid().ToString("N");
            // Tokens are kept with no expiry and are never checked against the 3600 seconds
            // announced, unlike the real service, whose tokens expire.
            state.StoreTokens[token] = 0;
            return Results.Json(new { access_token = token, expires_in = "3600" });
        });

        app.MapGet("/v1.0/my/analytics/appacquisitions", (HttpContext http, string applicationId, DateOnly startDate, DateOnly endDate, int? skip) =>
        {
            if (!state.StoreTokens.ContainsKey(http.Request.Headers.Authorization.ToString().Replace("Bearer ", "")))
                return Results.Unauthorized();
            var rows = state.Acquisitions.GetValueOrDefault(applicationId, [])
                .Where(r => r.Date >= startDate && r.Date <= endDate).OrderBy(r => r.Date).ToList();
            var from = skip ?? 0;
            var page = rows.Skip(from).Take(state.PageSize)
                .Select(r => new { date = r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), acquisitionQuantity = r.Count });
            var next = from + state.PageSize < rows.Count
                ? $"appacquisitions?applicationId={applicationId}&startDate={startDate:yyyy-MM-dd}&endDate={endDate:yyyy-MM-dd}&skip={from + state.PageSize}"
                : null;
            return Results.Json(new Dictionary<string, object?> { ["Value"] = page, ["@nextLink"] = next });
        });
    }
}
