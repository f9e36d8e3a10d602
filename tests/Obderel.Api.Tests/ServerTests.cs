using System.Net;
using System.Text;
using Obderel.Api;
using Obderel.Stubs;
using Obderel.Tests;

namespace Obderel.Api.Tests;

/// <summary>The real client, telemetry transport and store analytics against the stand-in server.</summary>
public sealed class ServerTests() : StandInTests("obderel-server-")
{
    private ObderelClient Client(Func<string, bool>? openBrowser = null, string key = StubServer.DefaultSigningKey) =>
        new(new ApiOptions(_base + "/api/", key, _base + "/telemetry", TimeSpan.FromSeconds(5)), new HttpClient(),
            new SessionStore(Path.Combine(_dir, "session.bin")), openBrowser ?? (_ => false));

    [Fact]
    public async Task AccountsSignInRegisterAndSignOut()
    {
        var client = Client();
        // No session has been saved yet, so resuming fails.
        Assert.False((await client.ResumeSessionAsync()).Success);

        Assert.True((await client.RegisterAsync("ana@example.com", "ana", "correct horse")).Success);
        Assert.Equal("ana", client.CurrentSession!.Name);
        Assert.Equal("$9.99", client.Premium.PriceText);
        // "ANA" collides with "ana" because StubState.Accounts compares with OrdinalIgnoreCase.
        Assert.Equal("That username is taken.", (await Client().RegisterAsync("other@example.com", "ANA", "password1")).Error);
        Assert.Equal("That email has already been used to register.", (await Client().RegisterAsync("ana@example.com", "bob", "password1")).Error);

        await client.LogoutAsync();
        Assert.Null(client.CurrentSession);
        // After logout, calls that need a session throw ApiException.
        await Assert.ThrowsAsync<ApiException>(() => client.GetOwnedMaskAsync());
        Assert.Equal("Username or password is invalid.", (await client.LoginAsync("ana", "wrong", false)).Error);
        Assert.True((await client.LoginAsync("ana", "correct horse", false)).Success);

        await client.RequestPasswordResetAsync("nobody@example.com");
        await client.RequestPasswordResetAsync("ana@example.com");
        // A reset request is recorded for any address, known or not, so both count.
        Assert.Equal(2, _state.ResetRequests.Count);
    }

    [Fact]
    public async Task PlanSwitchesOnboardingAndUsageFollowTheAccount()
    {
        var client = Client();
        await client.RegisterAsync("cy@example.com", "cy", "password1");

        Assert.Equal(0, await client.GetOwnedMaskAsync());
        // Bits 14 and 2, 16384 + 4 = 16388, round-trip through the server.
        await client.SetEnabledMaskAsync(1L << 14 | 1L << 2);
        Assert.Equal(1L << 14 | 1L << 2, await client.GetEnabledMaskAsync());
        Assert.True(await client.IsNewUserAsync());
        await client.CompleteOnboardingAsync();
        Assert.False(await client.IsNewUserAsync());

        await client.SendUsageAsync(new UsagePing("0123456789abcdef0123456789abcdef", UsageEvent.Install, "1.0.0", "10.0.22631"));
        Assert.Contains("\"installId\":\"0123456789abcdef0123456789abcdef\"", _state.UsagePings.Single());
        // An empty install id with an unknown event name is refused with ApiException.
        await Assert.ThrowsAsync<ApiException>(() => client.SendUsageAsync(new UsagePing("", "bogus", "1.0.0", null)));
    }

    [Fact]
    public async Task ContentIsNullUntilTheServerHasSome()
    {
        var client = Client();
        Assert.Null(await client.GetLatestNewsAsync());
        Assert.Null(await client.GetSponsorAsync());
        Assert.Null(await client.GetRemoteConfigAsync());

        _state.News = new { title = "Obderel 9.9.9", body = "New tweaks.", publishedAt = "2026-12-01T10:00:00Z" };
        _state.Sponsor = new { name = "Keyboards Inc", text = "Fast switches.", url = "https://keyboards.example" };
        _state.Config = new { applyingPaused = true, notice = "Maintenance", pausedTweaks = new[] { 11 } };

        var news = (await client.GetLatestNewsAsync())!;
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero), news.PublishedAt);
        // News without a link gives a null LinkUrl, and the sponsor's url comes back as LinkUrl.
        Assert.Null(news.LinkUrl);
        Assert.Equal("https://keyboards.example", (await client.GetSponsorAsync())!.LinkUrl);
        var config = (await client.GetRemoteConfigAsync())!;
        Assert.True(config.ApplyingPaused && config.IsDisabled(11) && !config.IsDisabled(12));
        Assert.Equal("Maintenance", config.Notice);
    }

    [Fact]
    public async Task UnsignedOrReplayedBodiesAreRefused()
    {
        // A body signed with another key gets 401, which the client turns into this sentence.
        Assert.Equal("The server could not sign you in (HTTP 401).", (await Client(key: "wrong key").LoginAsync("x", "y", false)).Error);

        var body = RequestSigner.BuildBody(("email", "a@example.com"));
        using var http = new HttpClient();
        // A new message is built for each send, since an HttpRequestMessage cannot be sent twice.
        // Both carry the same body, signature and nonce "same".
        HttpRequestMessage Request() => new(HttpMethod.Post, _base + "/api/reset")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
            Headers = { { "x-signature", new RequestSigner(StubServer.DefaultSigningKey).Sign(body) }, { "x-nonce", "same" } },
        };
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(Request())).StatusCode);
        // The repeated nonce is refused as a replay.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(Request())).StatusCode);
    }

    [Fact]
    public async Task ProviderSignInCompletesInTheBrowserOrIsCancelled()
    {
        using var browser = new HttpClient();
        // The opener fetches the sign-in URL itself, as a user finishing in the browser would, and
        // blocks on .Result because the callback is synchronous.
        var client = Client(url => browser.GetAsync(url).Result.IsSuccessStatusCode);
        var result = await client.LoginWithProviderAsync(LoginMethod.Discord, rememberMe: false);
        Assert.True(result.Success, result.Error);
        Assert.Equal("discord player", client.CurrentSession!.Name);
        Assert.Equal(0, await client.GetOwnedMaskAsync());

        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        // This opener claims success but visits nothing, so the sign-in waits until the one-second
        // token cancels it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client(_ => true).LoginWithProviderAsync(LoginMethod.Google, false, cancel.Token));
    }

    [Fact]
    public async Task CheckoutStaysUnpaidUnlessPaymentIsMade()
    {
        string? opened = null;
        var client = Client(url => { opened = url; return true; });
        await client.RegisterAsync("di@example.com", "di", "password1");
        // The checkout id is the last path segment of the URL handed to the opener.
        string Checkout() => opened!.Split('/').Last();

        // This is not awaited: the loop polls until the opener has run, so the checkout exists
        // before the test cancels it.
        var cancelled = client.BuyPremiumAsync();
        while (opened is null) await Task.Delay(50);
        _state.CancelCheckout(Checkout());
        Assert.Equal(CheckoutStatus.Cancelled, (await cancelled).Status);
        Assert.Equal(0, await client.GetOwnedMaskAsync());

        opened = null;
        var paid = client.BuyPremiumAsync();
        while (opened is null) await Task.Delay(50);
        Assert.StartsWith("https://", opened);
        _state.MarkPaid(Checkout());
        Assert.Equal(CheckoutStatus.Completed, (await paid).Status);
        // MarkPaid sets StubState.PremiumBit, 62, in the owned mask.
        Assert.Equal(1L << 62, await client.GetOwnedMaskAsync());
    }

    [Fact]
    public async Task TelemetryRegistersSendsOnceLinksOnceAndDeletes()
    {
        var transport = new TelemetryTransport(new HttpClient(), _base + "/telemetry", TimeSpan.FromSeconds(5));
        var state = new TelemetryState { InstanceId = TelemetryState.NewInstanceId(), Key = TelemetryState.NewKey() };
        var events = new[] { TelemetryEvent.Create("app_start", "1.0", DateTimeOffset.UtcNow) };

        Assert.Equal(TelemetryOutcome.Unknown, await transport.SendAsync(state, events, default));
        // The first registration of an id reports the first-run link as available while telemetry
        // is on.
        Assert.Equal((TelemetryOutcome.Ok, true), await transport.RegisterAsync(state, "direct", "1.0", "10.0", default));
        Assert.Equal(TelemetryOutcome.Ok, await transport.SendAsync(state, events, default));
        Assert.Equal(TelemetryOutcome.Ok, await transport.SendAsync(state, events, default));
        // The same event, with the same uid, was sent twice but stored once.
        Assert.Single(_state.Events);
        Assert.StartsWith("https://vendor.example/", await transport.RequestLinkAsync(state, default));
        Assert.Null(await transport.RequestLinkAsync(state, default));

        // A known id with a different key gives Conflict on register and Unauthorized on send.
        Assert.Equal(TelemetryOutcome.Conflict, (await transport.RegisterAsync(new TelemetryState { InstanceId = state.InstanceId, Key = TelemetryState.NewKey() }, "direct", "1.0", "10.0", default)).Outcome);
        Assert.Equal(TelemetryOutcome.Unauthorized, await transport.SendAsync(new TelemetryState { InstanceId = state.InstanceId, Key = TelemetryState.NewKey() }, events, default));
        _state.TelemetryEnabled = false;
        Assert.Equal(TelemetryOutcome.Disabled, await transport.SendAsync(state, events, default));
        _state.RateLimited = true;
        // The rate-limit filter answers 429, which is seen as Unavailable.
        Assert.Equal(TelemetryOutcome.Unavailable, await transport.SendAsync(state, events, default));
        _state.RateLimited = false;

        Assert.Equal(TelemetryOutcome.Ok, await transport.DeleteAsync(state, default));
        Assert.Empty(_state.Events);
        // Deletion removed the instance, so a send gets 404 again, which is Unknown.
        Assert.Equal(TelemetryOutcome.Unknown, await transport.SendAsync(state, events, default));
    }

    [Fact]
    public async Task StoreAcquisitionsArePagedAndZeroFilled()
    {
        _state.StoreClients["client"] = ("secret", "tenant");
        // Of these five rows, 1 February falls outside 1 to 5 January, and 3 January has no row.
        _state.Acquisitions["9NBLGGH4R315"] = [(new(2026, 1, 1), 3), (new(2026, 1, 2), 1), (new(2026, 1, 4), 5), (new(2026, 1, 5), 2), (new(2026, 2, 1), 9)];
        // With pages of 2, the four rows in range come as skip=0 (1 and 2 January, with a nextLink
        // at skip=2) and skip=2 (4 and 5 January; 2 + 2 < 4 fails, so no link). The client then
        // fills 3 January with 0.
        _state.PageSize = 2;
        var http = new HttpClient(new ToStandIn(new Uri(_base)));

        var days = await new StoreAnalyticsClient(http, new StoreCredentials("tenant", "client", "secret"))
            .GetDailyAcquisitionsAsync("9NBLGGH4R315", new DateOnly(2026, 1, 1), new DateOnly(2026, 1, 5));

        Assert.Equal([3L, 1, 0, 5, 2], days.Select(d => d.Count));
        // A wrong secret gets 401 invalid_client from the token endpoint, which surfaces as
        // ApiException.
        await Assert.ThrowsAsync<ApiException>(() => new StoreAnalyticsClient(http, new StoreCredentials("tenant", "client", "wrong"))
            .GetDailyAcquisitionsAsync("9NBLGGH4R315", new DateOnly(2026, 1, 1), new DateOnly(2026, 1, 5)));
    }

    /// <summary>Sends Partner Center's fixed hosts to the stand-in on 127.0.0.1.</summary>
    private sealed class ToStandIn(Uri standIn) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = standIn.Host, Port = standIn.Port }.Uri;
            return base.SendAsync(request, ct);
        }
    }
}
