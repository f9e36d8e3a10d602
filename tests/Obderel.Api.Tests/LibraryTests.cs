/*
 * Checks the library's server-free pieces: the signed JSON body and its signature, the mapping of
 * server answers to sentences, and the bounded telemetry queue. It also covers lifecycle events
 * and backoff, the identity and usage state files, and the store analytics day filling and weekly
 * summary.
 */
using System.Net;
using Obderel.Api;

namespace Obderel.Api.Tests;

public sealed class LibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder, which
    /// Dispose deletes recursively afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("obderel-api-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SignedBodyEscapesLikeJsonStringify()
    {
        // A null value is written as an empty string, as "none" shows, and keys keep the order of
        // the arguments.
        var body = RequestSigner.BuildBody(("user", "q\"b\\s\b\f\n\r\t\u0001\u001f<>&'+é☃\u2028\u007f"), ("none", null));

        Assert.Equal("{\"user\":\"q\\\"b\\\\s\\b\\f\\n\\r\\t\\u0001\\u001f<>&'+é☃\u2028\u007f\",\"none\":\"\"}", body);
        // The signature of exactly this body under "k3y" is pinned, so any change to escaping or
        // signing fails here.
        Assert.Equal("173f9852ea7afa04d94489545c3586d2cef13d85b91a91e448e05087f2c04885", new RequestSigner("k3y").Sign(body));
    }

    [Fact]
    public void ServerAnswersBecomeSentences()
    {
        // A 200 with "0" means success (null), even with a trailing newline. The same "0" under a
        // 500 gives the message for status 1 instead.
        Assert.Null(ServerResponses.InterpretLogin(200, "0\n"));
        Assert.Equal(ServerResponses.LoginStatusMessage(1), ServerResponses.InterpretLogin(500, "0"));
        Assert.Equal("Username or password is invalid.", ServerResponses.InterpretLogin(200, "3"));
        // Plain text on a 403 is passed through trimmed, while an empty 502 and non-numeric text
        // on a 200 get fixed sentences.
        Assert.Equal("HWID mismatch", ServerResponses.InterpretLogin(403, " HWID mismatch "));
        Assert.Equal("The server could not sign you in (HTTP 502).", ServerResponses.InterpretLogin(502, ""));
        Assert.Equal("Unexpected response from the server.", ServerResponses.InterpretLogin(200, "<html>"));
        Assert.Equal("That username is taken.", ServerResponses.RegisterStatusMessage(0));
        Assert.Equal("That email has already been used to register.", ServerResponses.RegisterStatusMessage(1));
        // ParseInt64 trims before parsing and throws ApiException on non-numbers, and IsHttpsUrl
        // refuses plain http.
        Assert.Equal(42, ServerResponses.ParseInt64(" 42\n", "x"));
        Assert.Throws<ApiException>(() => ServerResponses.ParseInt64("nope", "x"));
        Assert.True(ServerResponses.IsTrue("true\n"));
        Assert.False(ServerResponses.IsHttpsUrl("http://pay.example/", out _));
    }

    [Fact]
    public void QueueKeepsItsCapacityWithOneGrowingGapRecord()
    {
        // With capacity 3 and five events in all, e0 to e2 are dropped and one telemetry_dropped
        // record counts them (3). That record takes one of the three slots itself, leaving e3 and
        // e4, and it grows rather than a second one being added.
        var queue = new TelemetryQueue(Path.Combine(_dir, "q.jsonl"), capacity: 3);
        var now = DateTimeOffset.UtcNow;
        var events = Enumerable.Range(0, 4).Select(i => TelemetryEvent.Create("e" + i, "1", now)).ToList();

        queue.Enqueue(events, "1");
        queue.Enqueue([TelemetryEvent.Create("e4", "1", now)], "1");

        var kept = queue.Peek(10);
        Assert.Equal(["telemetry_dropped", "e3", "e4"], kept.Select(e => e.Name));
        Assert.Equal("3", kept[0].Props!["count"]);

        // Removing by uid leaves the gap record in place.
        queue.Remove([kept[1].Uid]);
        Assert.Equal(["telemetry_dropped", "e4"], queue.Peek(10).Select(e => e.Name));
    }

    [Fact]
    public void LaunchEventsComeInTheirOrder()
    {
        var state = new TelemetryState();
        var day1 = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);

        // With no setup source, install records setup as "unknown". A later launch the same day
        // yields only app_start, and a new version on a new day yields update with from=1.0 plus
        // daily_active.
        var first = TelemetryLifecycle.OnLaunch(state, "1.0", day1, null);
        Assert.Equal(["install", "first_launch", "app_start", "daily_active"], first.Select(e => e.Name));
        Assert.Equal("unknown", first[0].Props!["setup"]);

        Assert.Equal(["app_start"], TelemetryLifecycle.OnLaunch(state, "1.0", day1.AddHours(1), "setup").Select(e => e.Name));

        var update = TelemetryLifecycle.OnLaunch(state, "1.1", day1.AddDays(1), null);
        Assert.Equal(["update", "app_start", "daily_active"], update.Select(e => e.Name));
        Assert.Equal("1.0", update[0].Props!["from"]);

        // The call with count 3 adds activation; the one with 4 does not.
        Assert.Equal(["optimization_applied", "activation"], TelemetryLifecycle.OnOptimizationApplied(state, "1.1", day1, 3).Select(e => e.Name));
        Assert.Equal(["optimization_applied"], TelemetryLifecycle.OnOptimizationApplied(state, "1.1", day1, 4).Select(e => e.Name));
    }

    [Fact]
    public void BackoffFollowsTheOutcome()
    {
        // Ok waits Busy while more is queued and Idle otherwise, and Disabled waits Max.
        // Unavailable grows with the failure count, 8 minutes at 4, and is capped at Max by 40.
        // HTTP 429 maps to Unavailable and 404 to Unknown.
        Assert.Equal(TelemetryBackoff.Busy, TelemetryBackoff.After(TelemetryOutcome.Ok, 0, moreQueued: true));
        Assert.Equal(TelemetryBackoff.Idle, TelemetryBackoff.After(TelemetryOutcome.Ok, 0, moreQueued: false));
        Assert.Equal(TelemetryBackoff.Max, TelemetryBackoff.After(TelemetryOutcome.Disabled, 0, false));
        Assert.Equal(TimeSpan.FromMinutes(8), TelemetryBackoff.After(TelemetryOutcome.Unavailable, 4, false));
        Assert.Equal(TelemetryBackoff.Max, TelemetryBackoff.After(TelemetryOutcome.Unavailable, 40, false));
        Assert.Equal(TelemetryOutcome.Unavailable, TelemetryTransport.Map(HttpStatusCode.TooManyRequests));
        Assert.Equal(TelemetryOutcome.Unknown, TelemetryTransport.Map(HttpStatusCode.NotFound));
    }

    [Fact]
    public void TelemetryIdentityAdoptsTheUsageIdAndSeams()
    {
        var usage = new UsageState { InstallId = Guid.NewGuid().ToString("N"), ReportedVersion = "1.0", ReportedDay = new DateOnly(2026, 1, 1) };
        var path = Path.Combine(_dir, "telemetry.json");

        // With no file yet, Load adopts the usage InstallId as InstanceId and ReportedVersion as
        // LastVersion, and makes a 43-character key.
        var state = TelemetryState.Load(path, usage);
        Assert.Equal(usage.InstallId, state.InstanceId);
        Assert.Equal("1.0", state.LastVersion);
        Assert.Equal(43, state.Key.Length);

        TelemetryState.Save(path, state);
        // Once saved, the file wins: a different usage id still loads the saved key.
        Assert.Equal(state.Key, TelemetryState.Load(path, new UsageState { InstallId = "other" }).Key);
    }

    [Fact]
    public void UsagePingsInstallThenUpdateThenActiveOncePerDay()
    {
        var path = Path.Combine(_dir, "usage.json");
        var state = UsageTracker.Load(path);
        var day = new DateOnly(2026, 3, 1);

        // A new state reports Install. After MarkSent and a save and reload, the same version on
        // the same day reports nothing.
        var install = UsageTracker.Next(state, "1.0", "10.0", day)!;
        Assert.Equal(UsageEvent.Install, install.Event);
        UsageTracker.MarkSent(state, install, day);
        UsageTracker.Save(path, state);
        state = UsageTracker.Load(path);

        Assert.Null(UsageTracker.Next(state, "1.0", "10.0", day));
        // A new day at the same version gives Active, and a changed version gives Update.
        Assert.Equal(UsageEvent.Active, UsageTracker.Next(state, "1.0", "10.0", day.AddDays(1))!.Event);
        Assert.Equal(UsageEvent.Update, UsageTracker.Next(state, "1.1", "10.0", day.AddDays(1))!.Event);
    }

    [Fact]
    public void StoreFiguresFillMissingDaysAndCompareWeeks()
    {
        var start = new DateOnly(2026, 1, 1);
        // Two rows share the last day and are summed: 2 + 3 = 5.
        var rows = new[] { new DailyCount(start, 5), new DailyCount(start.AddDays(13), 2), new DailyCount(start.AddDays(13), 3) };

        // Filling 1 to 14 January gives 14 days, with 0 for days that have no row.
        var days = StoreAnalyticsClient.FillDays(rows, start, start.AddDays(13));
        Assert.Equal(14, days.Count);
        Assert.Equal(0, days[1].Count);
        Assert.Equal(5, days[13].Count);

        // The total is 5 + 5 = 10, and the first and last seven days both sum to 5, so the change
        // is 0%. With only 13 days there is no full pair of weeks, giving null.
        var summary = StoreAnalyticsClient.Summarize(days);
        Assert.Equal(10, summary.Total);
        Assert.Equal(0.0, summary.Change7Percent);
        Assert.Null(StoreAnalyticsClient.Summarize(days.Take(13).ToList()).Change7Percent);
    }
}
