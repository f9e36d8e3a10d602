using System.Text.Json.Nodes;

namespace Obderel.Stubs;

/// <summary>Builds the stand-in server. Tests start it in-process on a free port.</summary>
public static class StubServer
{
    /// <summary>The request-signing key the app is built with.</summary>
    public const string DefaultSigningKey = "obderel-app-signing-key";

    /// <summary>
    /// Arguments: <c>--urls</c> (default http://127.0.0.1:5080; only 127.0.0.1 addresses are
    /// served), <c>--releases</c>, the folder of release zips, and <c>--signing-key</c>, the key
    /// request bodies are signed with (default: the app's), and <c>--content</c>, a JSON file whose
    /// optional <c>news</c>, <c>sponsor</c> and <c>config</c> objects the API then serves.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
        if (urls.Split(';').Any(u => !new Uri(u).Host.Equals("127.0.0.1", StringComparison.Ordinal)))
            throw new ArgumentException("The stand-in binds 127.0.0.1 only.");
        builder.WebHost.UseUrls(urls);

        var state = new StubState();
        if (builder.Configuration["content"] is { } content)
        {
            var loaded = JsonNode.Parse(File.ReadAllText(content));
            (state.News, state.Sponsor, state.Config) = (loaded?["news"], loaded?["sponsor"], loaded?["config"]);
        }
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        UpdateApi.Map(app, builder.Configuration["releases"] ?? "releases");
        AccountApi.Map(app, state, builder.Configuration["signing-key"] ?? DefaultSigningKey);
        TelemetryApi.Map(app, state);
        PartnerCenterApi.Map(app, state);
        return app;
    }
}
