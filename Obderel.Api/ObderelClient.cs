using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Obderel.Api;

/// <summary>
/// The credential service: <see cref="IObderelApi"/> over the Obderel server. Paths are relative
/// to <see cref="ApiOptions.BaseUrl"/>; every POST body is a flat JSON object signed with
/// <see cref="RequestSigner"/> (<c>x-signature</c>, <c>x-nonce</c>), and every call after sign-in
/// carries the session token (<c>x-session</c>, or <c>Authorization: Bearer</c> for provider
/// sessions).
/// <list type="bullet">
/// <item><c>POST login?method=defaultLogin</c> {username, password}: a login status code; <c>0</c> with the token in <c>x-session</c> (and <c>x-display-name</c>) signs in.</item>
/// <item><c>POST register</c> {email, username, password}: <c>true</c> with a session, or a register status code.</item>
/// <item><c>POST reset</c> {email}: the same answer whether or not the email has an account.</item>
/// <item><c>GET auth/{method}?state=…</c>, opened in the browser, and <c>POST auth/poll</c> {state}: 202 while the provider sign-in runs, then like login.</item>
/// <item><c>GET session</c>: <c>true</c> while the stored session is still valid. <c>POST logout</c> ends it.</item>
/// <item><c>GET owned</c>, <c>GET enabled</c>, <c>POST enabled</c> {mask}: the masks as integers.</item>
/// <item><c>GET onboarding</c>: <c>true</c> for a new user. <c>POST onboarding</c> marks it done.</item>
/// <item><c>GET premium</c>: the offer {price}. <c>POST checkout</c>: {id, url}, then <c>GET checkout/{id}</c>: {status} pending, completed or cancelled.</item>
/// <item><c>GET news</c>, <c>GET sponsor</c>, <c>GET config</c>: JSON objects, 404 when there is none.</item>
/// <item><c>POST usage</c>: one <see cref="UsagePing"/>.</item>
/// </list>
/// </summary>
public sealed class ObderelClient : IObderelApi
{
    /// <summary>
    /// With a 500 ms pause before every poll, a provider sign-in makes at most 600 polls in its 5
    /// minutes and a checkout at most 1800 in 15, fewer once request time is counted.
    /// </summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ProviderLimit = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CheckoutLimit = TimeSpan.FromMinutes(15);

    private readonly ApiOptions _options;
    private readonly HttpClient _http;
    private readonly SessionStore _sessions;
    private readonly Func<string, bool> _openBrowser;
    private readonly RequestSigner _signer;
    private StoredSession? _session;

    public ObderelClient(ApiOptions options, HttpClient http, SessionStore sessions, Func<string, bool> openBrowser)
    {
        _options = options;
        _http = http;
        _sessions = sessions;
        _openBrowser = openBrowser;
        // The signer is built once per client from ApiOptions.SigningKey.
        _signer = new RequestSigner(options.SigningKey);
    }

    public UserSession? CurrentSession { get; private set; }

    /// <summary>Loaded at sign-in; empty until then.</summary>
    public PremiumOffer Premium { get; private set; } = new("");

    public async Task<AuthResult> LoginAsync(string username, string password, bool rememberMe, CancellationToken ct = default)
    {
        // The login method travels in the query string; only the credentials are in the signed
        // body.
        using var response = await PostAsync("login?method=" + LoginMethod.Default.ToWireString(),
            RequestSigner.BuildBody(("username", username), ("password", password)), ct).ConfigureAwait(false);
        return await SignInAsync(response, username, LoginMethod.Default, rememberMe, ct).ConfigureAwait(false);
    }

    public async Task<AuthResult> RegisterAsync(string email, string username, string password, CancellationToken ct = default)
    {
        using var response = await PostAsync("register",
            RequestSigner.BuildBody(("email", email), ("username", username), ("password", password)), ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Success needs both a 2xx status and a body of true; a new account is never remembered,
        // since rememberMe is passed as false.
        if (response.IsSuccessStatusCode && ServerResponses.IsTrue(body))
            return await StartSessionAsync(response, username, LoginMethod.Default, rememberMe: false, ct).ConfigureAwait(false);
        // A numeric body is a register status code and gets its own sentence; any other reply
        // reports only the HTTP status.
        return new AuthResult(false, int.TryParse(body.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)
            ? ServerResponses.RegisterStatusMessage(code)
            : $"The server could not create your account (HTTP {(int)response.StatusCode}).");
    }

    public async Task RequestPasswordResetAsync(string email, CancellationToken ct = default)
    {
        using var response = await PostAsync("reset", RequestSigner.BuildBody(("email", email)), ct).ConfigureAwait(false);
        // The server answers the same whether or not the email has an account, so only a non-2xx
        // status is an error here.
        EnsureSuccess(response);
    }

    public async Task<AuthResult> LoginWithProviderAsync(LoginMethod provider, bool rememberMe, CancellationToken ct = default)
    {
        // 16 random bytes give a 32-char lower-case hex state that ties the browser sign-in to
        // this poll loop.
        var state = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        if (!_openBrowser(_options.BaseUrl + "auth/" + provider.ToWireString() + "?state=" + state))
            return new AuthResult(false, "Couldn't open your browser to sign in.");

        // The limit is linked to the caller's token, so both stop the loop; only a cancellation
        // the caller did not ask for becomes the timeout result below.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(ProviderLimit);
        try
        {
            while (true)
            {
                // The pause also comes before the first poll, so nothing is asked until 500 ms
                // after the browser opens.
                await Task.Delay(PollEvery, limit.Token).ConfigureAwait(false);
                using var response = await PostAsync("auth/poll", RequestSigner.BuildBody(("state", state)), limit.Token).ConfigureAwait(false);
                // 202 means the provider sign-in is still running.
                if (response.StatusCode == HttpStatusCode.Accepted) continue;
                // Without an x-username header the provider's enum name stands in as the username.
                var name = response.Headers.TryGetValues("x-username", out var names) ? names.First() : provider.ToString();
                // The reply is read with the caller's token, so the 5-minute cap no longer applies
                // once a non-202 reply has arrived.
                return await SignInAsync(response, name, provider, rememberMe, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new AuthResult(false, "The sign-in took too long. Try again.");
        }
    }

    public async Task<AuthResult> ResumeSessionAsync(CancellationToken ct = default)
    {
        var stored = _sessions.Load();
        if (stored is null) return new AuthResult(false);
        // The stored session is made current before the check so that GET session carries its
        // token.
        _session = stored;
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "session", null, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || !ServerResponses.IsTrue(body))
            {
                // The server no longer knows this session: forget it.
                _session = null;
                _sessions.Clear();
                return new AuthResult(false);
            }
            // CurrentSession is set only after the server confirms the token.
            CurrentSession = new UserSession(stored.Username, stored.DisplayName, stored.Method);
            await LoadOfferAsync(ct).ConfigureAwait(false);
            return new AuthResult(true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _session = null;
            CurrentSession = null;
            throw new ApiException("Can't reach Obderel to resume your session.");
        }
    }

    public async Task LogoutAsync()
    {
        try
        {
            // No cancellation token is passed, so only the HttpClient's own timeout bounds this
            // request.
            using var response = await PostAsync("logout", RequestSigner.BuildBody(), default).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Signing out here never waits on the server: the local session goes either way.
        }
        // Local state is cleared only after the request, so the logout POST still carries the
        // session token.
        _session = null;
        CurrentSession = null;
        _sessions.Clear();
    }

    public async Task<long> GetOwnedMaskAsync(CancellationToken ct = default)
        => ServerResponses.ParseInt64(await GetTextAsync("owned", ct).ConfigureAwait(false), "your plan");

    public async Task<long> GetEnabledMaskAsync(CancellationToken ct = default)
        => ServerResponses.ParseInt64(await GetTextAsync("enabled", ct).ConfigureAwait(false), "your optimizations");

    public async Task SetEnabledMaskAsync(long mask, CancellationToken ct = default)
    {
        using var response = await PostAsync("enabled",
            RequestSigner.BuildBody(("mask", mask.ToString(CultureInfo.InvariantCulture))), ct).ConfigureAwait(false);
        EnsureSuccess(response);
    }

    public async Task<bool> IsNewUserAsync(CancellationToken ct = default)
        => ServerResponses.IsTrue(await GetTextAsync("onboarding", ct).ConfigureAwait(false));

    public async Task CompleteOnboardingAsync(CancellationToken ct = default)
    {
        using var response = await PostAsync("onboarding", RequestSigner.BuildBody(), ct).ConfigureAwait(false);
        EnsureSuccess(response);
    }

    /// <summary>
    /// Opens the server's checkout page and waits for its outcome. Whether the account now owns
    /// Premium is the server's answer to <see cref="GetOwnedMaskAsync"/>, never this result's.
    /// </summary>
    public async Task<CheckoutResult> BuyPremiumAsync(CancellationToken ct = default)
    {
        using var started = await PostAsync("checkout", RequestSigner.BuildBody(), ct).ConfigureAwait(false);
        var checkout = await ReadObjectAsync(started, ct).ConfigureAwait(false)
            ?? throw new ApiException("Unexpected response from the server while starting checkout.");
        var id = ServerResponses.GetString(checkout, "id");
        // Both an id and a URL accepted by ServerResponses.IsHttpsUrl are required before anything
        // opens in the browser.
        if (id is null || !ServerResponses.IsHttpsUrl(ServerResponses.GetString(checkout, "url") ?? "", out var url))
            throw new ApiException("The server sent a checkout link Obderel can't trust.");
        if (!_openBrowser(url!.AbsoluteUri))
            return new CheckoutResult(CheckoutStatus.Failed, "Couldn't open your browser for checkout.");

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(CheckoutLimit);
        try
        {
            while (true)
            {
                await Task.Delay(PollEvery, limit.Token).ConfigureAwait(false);
                // The id is escaped so it stays a single path segment.
                using var response = await SendAsync(HttpMethod.Get, "checkout/" + Uri.EscapeDataString(id), null, limit.Token).ConfigureAwait(false);
                // A non-2xx poll throws from ReadObjectAsync and ends the wait; pending, an
                // unknown status or a body without one keeps polling.
                var status = await ReadObjectAsync(response, limit.Token).ConfigureAwait(false) is { } o ? ServerResponses.GetString(o, "status") : null;
                switch (status)
                {
                    case "completed": return new CheckoutResult(CheckoutStatus.Completed);
                    case "cancelled": return new CheckoutResult(CheckoutStatus.Cancelled);
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new CheckoutResult(CheckoutStatus.TimedOut);
        }
    }

    public async Task<NewsItem?> GetLatestNewsAsync(CancellationToken ct = default)
        => await GetObjectAsync("news", o => new NewsItem(
            ServerResponses.GetString(o, "title") ?? "",
            ServerResponses.GetString(o, "body") ?? "",
            ServerResponses.GetString(o, "url"),
            DateTimeOffset.TryParse(ServerResponses.GetString(o, "publishedAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null), ct).ConfigureAwait(false);

    public async Task<Sponsor?> GetSponsorAsync(CancellationToken ct = default)
        => await GetObjectAsync("sponsor", o => new Sponsor(
            ServerResponses.GetString(o, "name") ?? "",
            ServerResponses.GetString(o, "text") ?? "",
            ServerResponses.GetString(o, "url")), ct).ConfigureAwait(false);

    public async Task<RemoteConfig?> GetRemoteConfigAsync(CancellationToken ct = default)
        => await GetObjectAsync("config", o => new RemoteConfig(
            ServerResponses.IsTrue(ServerResponses.GetString(o, "applyingPaused") ?? ""),
            ServerResponses.GetString(o, "notice"),
            o.TryGetProperty("pausedTweaks", out var ids) && ids.ValueKind == JsonValueKind.Array
                ? ids.EnumerateArray().Where(i => i.TryGetInt32(out _)).Select(i => i.GetInt32()).ToHashSet()
                : null), ct).ConfigureAwait(false);

    public async Task SendUsageAsync(UsagePing ping, CancellationToken ct = default)
    {
        using var response = await PostAsync("usage", JsonSerializer.Serialize(ping), ct).ConfigureAwait(false);
        EnsureSuccess(response);
    }

    /// <summary>A login-style reply: the status sentence, or a session to start.</summary>
    private async Task<AuthResult> SignInAsync(HttpResponseMessage response, string username, LoginMethod method, bool rememberMe, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A null result means the reply signs in; any sentence is the failure to show.
        return ServerResponses.InterpretLogin((int)response.StatusCode, body) is { } error
            ? new AuthResult(false, error)
            : await StartSessionAsync(response, username, method, rememberMe, ct).ConfigureAwait(false);
    }

    private async Task<AuthResult> StartSessionAsync(HttpResponseMessage response, string username, LoginMethod method, bool rememberMe, CancellationToken ct)
    {
        if (!response.Headers.TryGetValues("x-session", out var tokens))
            throw new ApiException("Unexpected response from the server while signing in.");
        var displayName = response.Headers.TryGetValues("x-display-name", out var names) ? names.First() : null;
        // Provider sessions come from an OAuth sign-in and travel as bearer tokens.
        _session = new StoredSession(username, tokens.First(), method, displayName, Bearer: method != LoginMethod.Default);
        CurrentSession = new UserSession(username, displayName, method);
        await LoadOfferAsync(ct).ConfigureAwait(false);
        // The session reaches the store only when remembered; otherwise it lives in memory until
        // logout or exit.
        if (rememberMe) _sessions.Save(_session);
        return new AuthResult(true);
    }

    private async Task LoadOfferAsync(CancellationToken ct)
        => Premium = await GetObjectAsync("premium", o => new PremiumOffer(ServerResponses.GetString(o, "price") ?? ""), ct).ConfigureAwait(false)
            ?? Premium;

    private async Task<T?> GetObjectAsync<T>(string path, Func<JsonElement, T> read, CancellationToken ct) where T : class
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
        // 404 and 204 mean there is none and are checked before EnsureSuccess, so only other
        // failures throw.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent) return null;
        return await ReadObjectAsync(response, ct).ConfigureAwait(false) is { } o ? read(o) : null;
    }

    private async Task<JsonElement?> ReadObjectAsync(HttpResponseMessage response, CancellationToken ct)
    {
        EnsureSuccess(response);
        return ServerResponses.TryParseObject(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    private async Task<string> GetTextAsync(string path, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
        EnsureSuccess(response);
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    private Task<HttpResponseMessage> PostAsync(string path, string body, CancellationToken ct) => SendAsync(HttpMethod.Post, path, body, ct);

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? body, CancellationToken ct)
    {
        var request = new HttpRequestMessage(method, _options.BaseUrl + path);
        // Only requests with a body are signed; GETs carry just the session token.
        if (body is not null)
        {
            // The signature covers exactly the bytes that are sent.
            var bytes = Encoding.UTF8.GetBytes(body);
            request.Content = new ByteArrayContent(bytes) { Headers = { { "Content-Type", "application/json" } } };
            request.Headers.Add(RequestSigner.SignatureHeader, _signer.Sign(bytes));
            request.Headers.Add(RequestSigner.NonceHeader, RequestSigner.NewNonce());
        }
        if (_session is { } session)
        {
            // Provider sessions use the Authorization header and password sessions use x-session,
            // never both.
            if (session.Bearer) request.Headers.Authorization = new("Bearer", session.Token);
            else request.Headers.Add("x-session", session.Token);
        }
        return _http.SendAsync(request, ct);
    }

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // 401 gets its own sentence because the request was refused for its session token.
        throw new ApiException(response.StatusCode == HttpStatusCode.Unauthorized
            ? "Your session has ended. Sign in again."
            : $"The server couldn't do that right now (HTTP {(int)response.StatusCode}).");
    }
}
