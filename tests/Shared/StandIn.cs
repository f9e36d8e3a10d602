using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Obderel.Stubs;
using Xunit;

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

/// <summary>Tests that start the stand-in for each test and work in a temporary folder of their own.</summary>
public abstract class StandInTests(string folderPrefix) : IAsyncLifetime
{
    protected readonly string _dir = Directory.CreateTempSubdirectory(folderPrefix).FullName;
    private StandIn _server = null!;
    protected StubState _state = null!;
    protected string _base = "";

    public async Task InitializeAsync()
    {
        _server = await StandIn.StartAsync();
        _state = _server.State;
        _base = _server.Url;
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_dir, true);
    }
}
