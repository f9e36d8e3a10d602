using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Obderel.Stubs;

/// <summary>
/// The Obderel API the app's client calls under <c>/api/</c>: accounts, sessions, the masks,
/// onboarding, the Premium offer and checkout, news, sponsor, remote config and usage pings.
/// Every POST body must carry the HMAC-SHA256 of its bytes in <c>x-signature</c> under the
/// shared key, and a nonce not seen before. Provider sign-in and checkout are plain stand-ins:
/// visiting the sign-in URL signs in an account of that provider, and checkout stays unpaid
/// unless a test marks it paid.
/// </summary>
public static class AccountApi
{
    public static void Map(WebApplication app, StubState state, string signingKey)
    {
        var key = Encoding.UTF8.GetBytes(signingKey);
        var api = app.MapGroup("/api");

        // Refuse any POST whose signature or nonce doesn't check out, before it reaches an endpoint.
        api.AddEndpointFilter(async (context, next) =>
        {
            var request = context.HttpContext.Request;
            if (request.Method != "POST") return await next(context);
            request.EnableBuffering();
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            request.Body.Position = 0;
            var signature = Convert.ToHexStringLower(HMACSHA256.HashData(key, body.ToArray()));
            var nonce = request.Headers["x-nonce"].ToString();
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature), Encoding.ASCII.GetBytes(request.Headers["x-signature"].ToString()))
                || nonce.Length == 0 || !state.Nonces.TryAdd(nonce, 0))
                return Results.Text("bad signature", statusCode: 401);
            return await next(context);
        });

        api.MapPost("/login", async (HttpContext http) =>
        {
            var body = await Body(http);
            return state.Accounts.TryGetValue(Field(body, "username"), out var account) && account.Password == Field(body, "password")
                ? SignIn(http, state, account)
                : Results.Text("3");
        });

        api.MapPost("/register", async (HttpContext http) =>
        {
            var body = await Body(http);
            var username = Field(body, "username");
            var email = Field(body, "email");
            if (state.Accounts.Values.Any(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) return Results.Text("1");
            var account = new StubState.Account { Username = username, Email = email, Password = Field(body, "password") };
            if (!state.Accounts.TryAdd(username, account)) return Results.Text("0");
            SignIn(http, state, account);
            return Results.Text("true");
        });

        api.MapPost("/reset", async (HttpContext http) =>
        {
            state.ResetRequests.Enqueue(Field(await Body(http), "email"));
            return Results.Ok();
        });

        // The provider's sign-in page: finishing it signs in that provider's account.
        api.MapGet("/auth/{method}", (string method, HttpContext http) =>
        {
            var username = method.Replace("Login", "") + "-player";
            state.Accounts.TryAdd(username, new StubState.Account { Username = username, DisplayName = username.Replace("-", " ") });
            state.ProviderLogins[http.Request.Query["state"].ToString()] = username;
            return Results.Text("Signed in. You can go back to Obderel.");
        });

        api.MapPost("/auth/poll", async (HttpContext http) =>
        {
            var loginState = Field(await Body(http), "state");
            if (!state.ProviderLogins.TryGetValue(loginState, out var username) || username is null) return Results.StatusCode(202);
            state.ProviderLogins.TryRemove(loginState, out _);
            http.Response.Headers["x-username"] = username;
            return SignIn(http, state, state.Accounts[username]);
        });

        api.MapGet("/session", (HttpContext http) => User(http, state) is null ? Results.Unauthorized() : Results.Text("true"));

        api.MapPost("/logout", (HttpContext http) =>
        {
            state.Sessions.TryRemove(Token(http), out _);
            return Results.Ok();
        });

        api.MapGet("/owned", (HttpContext http) => WithUser(http, state, a => Results.Text(a.Owned.ToString())));
        api.MapGet("/enabled", (HttpContext http) => WithUser(http, state, a => Results.Text(a.Enabled.ToString())));
        api.MapPost("/enabled", async (HttpContext http) =>
        {
            var mask = long.Parse(Field(await Body(http), "mask"));
            return WithUser(http, state, a => { a.Enabled = mask; return Results.Ok(); });
        });
        api.MapGet("/onboarding", (HttpContext http) => WithUser(http, state, a => Results.Text(a.Onboarded ? "false" : "true")));
        api.MapPost("/onboarding", (HttpContext http) => WithUser(http, state, a => { a.Onboarded = true; return Results.Ok(); }));

        api.MapGet("/premium", () => Results.Json(new { price = state.Price }));
        api.MapPost("/checkout", (HttpContext http) => WithUser(http, state, a =>
        {
            var id = Guid.NewGuid().ToString("N");
            state.Checkouts[id] = (a.Username, "pending");
            return Results.Json(new { id, url = "https://checkout.obderel.example/pay/" + id });
        }));
        api.MapGet("/checkout/{id}", (string id, HttpContext http) => WithUser(http, state, a =>
            state.Checkouts.TryGetValue(id, out var checkout) && checkout.Username == a.Username
                ? Results.Json(new { status = checkout.Status })
                : Results.NotFound()));

        api.MapGet("/news", () => state.News is { } news ? Results.Json(news) : Results.NotFound());
        api.MapGet("/sponsor", () => state.Sponsor is { } sponsor ? Results.Json(sponsor) : Results.NotFound());
        api.MapGet("/config", () => state.Config is { } config ? Results.Json(config) : Results.NotFound());

        api.MapPost("/usage", async (HttpContext http) =>
        {
            var body = await Body(http);
            if (Field(body, "installId").Length == 0 || Field(body, "event") is not ("install" or "update" or "active"))
                return Results.BadRequest();
            state.UsagePings.Enqueue(body.GetRawText());
            return Results.Ok();
        });
    }

    private static IResult SignIn(HttpContext http, StubState state, StubState.Account account)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        state.Sessions[token] = account.Username;
        http.Response.Headers["x-session"] = token;
        if (account.DisplayName is { } name) http.Response.Headers["x-display-name"] = name;
        return Results.Text("0");
    }

    private static string Token(HttpContext http)
    {
        var bearer = http.Request.Headers.Authorization.ToString();
        return bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? bearer["Bearer ".Length..] : http.Request.Headers["x-session"].ToString();
    }

    private static StubState.Account? User(HttpContext http, StubState state)
        => state.Sessions.TryGetValue(Token(http), out var username) ? state.Accounts[username] : null;

    private static IResult WithUser(HttpContext http, StubState state, Func<StubState.Account, IResult> then)
        => User(http, state) is { } account ? then(account) : Results.Unauthorized();

    private static async Task<JsonElement> Body(HttpContext http)
        => (await JsonDocument.ParseAsync(http.Request.Body)).RootElement.Clone();

    private static string Field(JsonElement body, string name)
        => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
}
