/*
 * Every request other than register must name a known instance in X-Instance-Id, or it gets 404,
 * and must carry that instance's key in X-Instance-Key, or it gets 401. While RateLimited is set,
 * the group filter answers 429 to every request.
 */
using System.Text.Json;

namespace Obderel.Stubs;

/// <summary>
/// The telemetry endpoints under <c>/telemetry</c>: <c>/register</c> births an instance (a second
/// key for a known id is a conflict), <c>/batch</c> stores events once per uid, <c>/link</c> hands
/// out a one-time attribution link on the allowed host, <c>/privacy/delete</c> erases an instance.
/// The kill switch and rate limiting are switched in <see cref="StubState"/>.
/// </summary>
public static class TelemetryApi
{
    public static void Map(WebApplication app, StubState state)
    {
        var telemetry = app.MapGroup("/telemetry");
        telemetry.AddEndpointFilter(async (context, next) =>
            state.RateLimited ? Results.StatusCode(429) : await next(context));

        telemetry.MapPost("/register", async (HttpContext http) =>
        {
            var body = (await JsonDocument.ParseAsync(http.Request.Body)).RootElement;
            var id = body.GetProperty("instanceId").GetString()!;
            var key = body.GetProperty("key").GetString()!;
            if (id.Length != 32 || key.Length < 43) return Results.BadRequest();
            var instance = state.Instances.GetOrAdd(id, _ => new StubState.Instance(key,
                body.GetProperty("channel").GetString()!, body.GetProperty("version").GetString()!));
            if (instance.Key != key) return Results.Conflict();
            var firstRun = state.Links.TryAdd(id, "");
            return Results.Json(new { enabled = state.TelemetryEnabled, firstRunLink = firstRun && state.TelemetryEnabled });
        });

        telemetry.MapPost("/batch", async (HttpContext http) =>
        {
            if (Authorize(http, state) is { } refused) return refused;
            var body = (await JsonDocument.ParseAsync(http.Request.Body)).RootElement;
            if (!body.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array) return Results.BadRequest();
            if (state.TelemetryEnabled)
                foreach (var e in events.EnumerateArray())
                    state.Events.TryAdd(e.GetProperty("uid").GetString()!, (InstanceId(http), e.GetProperty("name").GetString()!));
            return Results.Json(new { enabled = state.TelemetryEnabled });
        });

        telemetry.MapPost("/link", (HttpContext http) =>
        {
            if (Authorize(http, state) is { } refused) return refused;
            var token = Guid.NewGuid().ToString("N");
            // One link per instance, ever.
            return state.Links.TryUpdate(InstanceId(http), token, "")
                ? Results.Json(new { url = "https://vendor.example/r/" + token })
                : Results.NotFound();
        });

        telemetry.MapPost("/privacy/delete", (HttpContext http) =>
        {
            if (Authorize(http, state) is { } refused) return refused;
            var id = InstanceId(http);
            state.Instances.TryRemove(id, out _);
            foreach (var e in state.Events.Where(e => e.Value.InstanceId == id)) state.Events.TryRemove(e.Key, out _);
            return Results.Ok();
        });
    }

    private static string InstanceId(HttpContext http) => http.Request.Headers["X-Instance-Id"].ToString();

    private static IResult? Authorize(HttpContext http, StubState state)
        => !state.Instances.TryGetValue(InstanceId(http), out var instance) ? Results.NotFound()
            : instance.Key != http.Request.Headers["X-Instance-Key"].ToString() ? Results.Unauthorized()
            : null;
}
