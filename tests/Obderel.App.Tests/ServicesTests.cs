using Obderel.Api;
using Obderel.App.Services;
using Obderel.Core.Tweaks;
using Obderel.Core.Tweaks.Firmware;
using Obderel.Stubs;
using Obderel.Tests;

// AppServices.Create reads the data folder from the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obderel.App.Tests;

public sealed class ServicesTests() : StandInTests("obderel-app-")
{
    /// <summary>
    /// Settings are read from the test folder on each call, so a second call sees what Save wrote.
    /// </summary>
    private AppSettings Settings() => AppSettings.Load(_dir);

    /// <summary>
    /// The service is given the test folder, and Queued reads its telemetry-queue.jsonl from there.
    /// </summary>
    private TelemetryService Telemetry(AppSettings settings) =>
        new(new TelemetryTransport(new HttpClient(), _base + "/telemetry", TimeSpan.FromSeconds(5)), settings, _dir, false, "direct", _ => true);

    private ObderelClient Client(string baseUrl) =>
        new(new ApiOptions(baseUrl + "/api/", StubServer.DefaultSigningKey, _base + "/telemetry", TimeSpan.FromSeconds(5)),
            new HttpClient(), new SessionStore(Path.Combine(_dir, "session.bin")), _ => false);

    /// <summary>Events the telemetry service queued in the background.</summary>
    private async Task<IReadOnlyList<string>> Queued(int atLeast)
    {
        var queue = new TelemetryQueue(Path.Combine(_dir, "telemetry-queue.jsonl"));
        // The helper polls up to 100 × 50 ms, about 5 seconds, then returns whatever is queued, so
        // a timeout shows up as a failed assertion rather than an exception.
        for (var i = 0; i < 100 && queue.Count < atLeast; i++) await Task.Delay(50);
        return queue.Peek(100).Select(e => e.Name).ToList();
    }

    [Fact]
    public async Task DemoRunSignsInAnyoneNeverGrantsPremiumAndSimulatesTweaks()
    {
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The data folder lands at _dir/Obderel, and finally puts the old value back, even when it
        // was unset.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        try
        {
            var services = AppServices.Create(["--demo"]);

            Assert.Equal(Path.Combine(_dir, "Obderel"), services.DataDirectory);
            Assert.True(services.IsDemoAccount && services.IsSandbox && services.IsFreshInstall);
            // The demo refuses "ab" but signs in "any name" with any password, and its session
            // cannot be resumed.
            Assert.False((await services.Api.LoginAsync("ab", "x", false)).Success);
            Assert.True((await services.Api.LoginAsync("any name", "x", false)).Success);
            Assert.Equal("any name", services.Api.CurrentSession!.Name);
            Assert.False((await services.Api.ResumeSessionAsync()).Success);

            // The demo checkout does not complete, and the owned mask does not count as Premium.
            Assert.NotEqual(CheckoutStatus.Completed, (await services.Api.BuyPremiumAsync()).Status);
            Assert.False(Plan.IsPremium(await services.Api.GetOwnedMaskAsync(), Catalog.All));

            var mouse = Catalog.All.Single(t => t.Id == 14);
            // The demo engine switches tweak 14 on and off without writing journal.json or any
            // firmware journal entry.
            Assert.True((await services.Engine.ApplyAsync(mouse)).Success);
            Assert.Equal(TweakState.On, services.Engine.GetStatus(mouse).State);
            Assert.True((await services.Engine.RevertAsync(mouse)).Success);
            Assert.Equal(TweakState.Off, services.Engine.GetStatus(mouse).State);
            Assert.False(File.Exists(Path.Combine(services.DataDirectory, "journal.json")));
            Assert.Empty(services.FirmwareJournal.All);
            Assert.Equal("9.9.9", (await services.Updates.CheckAsync()).Version);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }
    }

    [Fact]
    public void SettingsSurviveASaveAndReload()
    {
        var settings = Settings();
        // A folder with no settings file loads as a new install with BiosGoal.Fps.
        Assert.True(settings.IsNewInstall);
        Assert.Equal(BiosGoal.Fps, settings.BiosGoal);
        settings.Sounds = false;
        settings.BiosGoal = BiosGoal.InputLag;
        // Options are kept per tweak id as a map of names to values and survive the save.
        settings.TweakOptions[2] = new() { ["level"] = "max" };
        settings.Save();

        var again = Settings();
        Assert.False(again.IsNewInstall || again.Sounds);
        Assert.Equal(BiosGoal.InputLag, again.BiosGoal);
        Assert.Equal("max", again.TweakOptions[2]["level"]);
    }

    [Fact]
    public void TheUnlockSoundShipsWhereSoundServiceLooks()
    {
        var wav = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Sounds", "unlock.wav"));
        // Bytes 8 to 11 of a RIFF WAVE file hold "WAVE".
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(wav, 8, 4));
    }

    [Fact]
    public async Task RemoteConfigKeepsTheCacheWhenTheServerFails()
    {
        _state.Config = new { applyingPaused = true, notice = "Back soon", pausedTweaks = new[] { 4 } };
        var config = new RemoteConfigService(Client(_base), _dir);
        var changes = new List<(string?, int)>();
        config.PropertyChanged += (_, e) => changes.Add((e.PropertyName, Environment.CurrentManagedThreadId));
        // RefreshAsync runs through UiThread, so its continuations run on this thread. The change
        // list must then hold exactly one Current notification from this thread.
        UiThread.Run(config.RefreshAsync);
        // The app's subscribers update views, so they must be told on the caller's (UI) thread.
        Assert.Equal([(nameof(RemoteConfigService.Current), Environment.CurrentManagedThreadId)], changes);

        var offline = new RemoteConfigService(Client("http://127.0.0.1:9"), _dir);
        offline.LoadCached();
        await offline.RefreshAsync();
        Assert.True(offline.Current.ApplyingPaused);
        Assert.Equal("Back soon", offline.Current.Notice);
        Assert.True(offline.Current.IsDisabled(4));
    }

    [Fact]
    public async Task TelemetryRegistersSendsKeepsFailedBatchesAndRegistersAgain()
    {
        using var telemetry = Telemetry(Settings());
        telemetry.Start();
        // Start queues the launch events in the background, so the test waits for at least four.
        Assert.Contains("app_start", await Queued(4));

        // The first flush registers the instance and sends the queue, so install reaches the
        // server.
        Assert.Equal((TelemetryOutcome.Ok, false), await telemetry.FlushOnceAsync(default));
        Assert.Contains(_state.Events.Values, e => e.Name == "install");

        telemetry.Track("upgrade_viewed");
        await Queued(1);
        _state.RateLimited = true;
        // Under 429 the flush reports Unavailable and keeps the batch. Only upgrade_viewed is
        // still queued, since the events sent earlier were removed.
        Assert.Equal(TelemetryOutcome.Unavailable, (await telemetry.FlushOnceAsync(default)).outcome);
        Assert.Equal(["upgrade_viewed"], await Queued(1));

        _state.RateLimited = false;
        // With all instances forgotten, the next flush gets 404, which is Unknown. The flush after
        // it registers again and delivers the kept event.
        _state.Instances.Clear();
        Assert.Equal(TelemetryOutcome.Unknown, (await telemetry.FlushOnceAsync(default)).outcome);
        Assert.Equal((TelemetryOutcome.Ok, false), await telemetry.FlushOnceAsync(default));
        Assert.Single(_state.Instances);
        Assert.Contains(_state.Events.Values, e => e.Name == "upgrade_viewed");
    }

    [Fact]
    public async Task UsagePingGoesOutOnceADay()
    {
        var settings = Settings();
        var usage = new UsageService(Client(_base), settings, _dir, isDemo: false);

        // Two launches on one day send one ping.
        await usage.ReportLaunchAsync();
        await usage.ReportLaunchAsync();

        Assert.Contains($"\"version\":\"{AppServices.Version}\"", Assert.Single(_state.UsagePings));
        settings.UsagePings = false;
        // A fresh data folder with UsagePings off sends nothing, so the count stays 1.
        await new UsageService(Client(_base), settings, Directory.CreateTempSubdirectory().FullName, false).ReportLaunchAsync();
        Assert.Single(_state.UsagePings);
    }

    [Fact]
    public async Task ObservedApiCountsSignInsAndCheckouts()
    {
        using var telemetry = Telemetry(Settings());
        // ObservedApi wraps the demo API and reports sign-ins and checkouts to telemetry.
        var api = new ObservedApi(new DemoApi(), telemetry);

        await api.LoginAsync("no", "", false);
        await api.LoginAsync("player", "secret", false);
        await api.BuyPremiumAsync();

        // Events are queued in the background, so only the set is certain, not the order.
        Assert.Equal(["checkout_result", "checkout_started", "sign_in"], (await Queued(3)).Order());
    }

    /// <summary>Runs async work on this thread, as a UI thread's context does.</summary>
    private sealed class UiThread : SynchronizationContext
    {
        /// <summary>
        /// Callbacks posted to this context wait here until Run's loop executes them on the calling
        /// thread.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> _posted = new();

        public override void Post(SendOrPostCallback d, object? state) => _posted.Add((d, state));

        public static void Run(Func<Task> work)
        {
            var previous = Current;
            var context = new UiThread();
            SetSynchronizationContext(context);
            try
            {
                var task = work();
                // The completion signal runs on the thread pool rather than through this context,
                // so it can end the loop while the loop is blocked waiting.
                task.ContinueWith(_ => context._posted.CompleteAdding(), TaskScheduler.Default);
                // work() ran synchronously up to its first await; from then on, each continuation
                // arrives through Post and runs here.
                foreach (var (d, state) in context._posted.GetConsumingEnumerable()) d(state);
                // Any failure of the work is rethrown after the loop ends, and finally restores
                // the previous context.
                task.GetAwaiter().GetResult();
            }
            finally { SetSynchronizationContext(previous); }
        }
    }
}
