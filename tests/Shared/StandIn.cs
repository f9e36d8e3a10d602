using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Obderel.Stubs;

namespace Obderel.Tests;

/// <summary>The server stand-in, started in-process on a free port of 127.0.0.1.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private StandIn(WebApplication app) => App = app;

    public WebApplication App { get; }
    public StubState State => App.Services.GetRequiredService<StubState>();
    public string Url => App.Urls.Single();

    public static async Task<StandIn> StartAsync(params string[] args)
    {
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        return new StandIn(app);
    }

    public ValueTask DisposeAsync() => App.DisposeAsync();
}
