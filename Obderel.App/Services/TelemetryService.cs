using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;

using Obderel.Api;

namespace Obderel.App.Services;

/// <summary>
/// Anonymous diagnostics, wired to the same opt-in as usage statistics. In production it drives
/// Obderel.Api'S telemetry machine on a background loop; in a simulation it is inert, so nothing
/// a mock returns is ever sent.
/// </summary>
public sealed class TelemetryService : IDisposable
{
	/// <summary>
	/// Reported as the app version on every event and registration, so telemetry and the daily
	/// usage ping carry the same string.
	/// </summary>
	public static string Version => AppServices.Version;

	/// <summary>
	/// Reports "store" when the process runs with package identity, otherwise "direct" for a
	/// self-updating install and "unknown" for anything else.
	/// </summary>
	public static string? DetectChannel(UpdateService updates)
	{
		// A packaged (sparse MSIX) install has no update feed yet; the module degrades to this
		// passive channel until that changes.
		try
		{
			// A zero-length probe: with a null buffer the call only reports whether a package
			// identity exists, so the size is never used.
			uint capacity = 0;
			// Any result other than "no package" (including insufficient buffer) means the process
			// has package identity.
			if (GetCurrentPackageFullName(ref capacity, null) != AppModelErrorNoPackage)
			{
				return "store";
			}
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
		{
		}

		return updates.CanSelfUpdate ? "direct" : "unknown";
	}

	/// <summary>
	/// The client's own timeout is disabled so that the transport's configured timeout is the only
	/// one that applies.
	/// </summary>
	public static TelemetryTransport Transport(ApiOptions options) =>
		new(new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan }, options.TelemetryBaseUrl, options.Timeout);

	private readonly AppSettings _settings;
	private readonly bool _isDemo;
	private readonly string _statePath;
	private readonly TelemetryQueue _queue;
	private readonly TelemetryTransport _transport;
	private readonly Func<string, bool> _openBrowser;
	private readonly string _channel;
	private TelemetryState? _state;
	private readonly CancellationTokenSource _stop = new();
	private readonly SemaphoreSlim _flush = new(1, 1);
	private readonly Lock _stateGate = new();
	private int _failures;
	private volatile bool _firstLaunch;
	private volatile bool _signedIn;

	// Set by the WriteSetupMarker path when the shell identifies an update after launch; the
	// next launch of the module reports it.
	private const string MarkerFile = "installed-by";
	private const int AppModelErrorNoPackage = 15700;

	[DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
	private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);
	private readonly string _dataDirectory;

	public TelemetryService(TelemetryTransport transport, AppSettings settings, string dataDirectory, bool isDemo, string channel,
		Func<string, bool> openBrowser)
	{
		_transport = transport;
		_settings = settings;
		_isDemo = isDemo;
		_channel = channel;
		_dataDirectory = dataDirectory;
		_openBrowser = openBrowser;
		_statePath = Path.Combine(dataDirectory, "telemetry.json");
		// The queue file is capped at 500 events.
		_queue = new TelemetryQueue(Path.Combine(dataDirectory, "telemetry-queue.jsonl"), 500);
		UsagePath = Path.Combine(dataDirectory, "usage.json");
	}

	/// <summary>usage.json path.</summary>
	private string UsagePath { get; }

	/// <summary>
	/// Every public entry point checks this first, so a demo run or an opted-out install never
	/// touches disk or network.
	/// </summary>
	private bool Enabled => !_isDemo && _settings.UsagePings;

	/// <summary>The installation identity, shown as the diagnostics install id. Stable per
	/// installation; <c>null</c> when analytics is inert, so a mock or an opted-out install has
	/// nothing to show. Reads the cached state, which <see cref="Start"/> loads off the UI thread.
	/// </summary>
	public string? InstallId => Enabled ? State()?.InstanceId : null;

	/// <summary>
	/// Loads the state lazily, once, under the lock; on I/O failure it stays null and the next call
	/// tries again.
	/// </summary>
	private TelemetryState? State()
	{
		lock (_stateGate)
		{
			if (_state is not null)
			{
				return _state;
			}
			try
			{
				// A legacy install migrates by KEEPING the usage id, so its usage history lines up
				// with telemetry from then on. Only once: the file is written below.
				UsageState usage = UsageTracker.Load(UsagePath);
				// Saves the usage file only when it was absent, so the id it generated is
				// persisted before telemetry adopts it and both files agree from then on.
				if (!File.Exists(UsagePath))
				{
					UsageTracker.Save(UsagePath, usage);
				}
				_state = TelemetryState.Load(_statePath, usage);
				// Written back at once so a freshly created identity survives even if nothing else
				// saves this launch.
				TelemetryState.Save(_statePath, _state);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// Unusable state is no state at all: everything no-ops rather than crashing.
			}
			return _state;
		}
	}

	private void SaveState()
	{
		lock (_stateGate)
		{
			try
			{
				if (_state is not null)
				{
					TelemetryState.Save(_statePath, _state);
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// Unsaved state is re-derived next launch; never surface it.
			}
		}
	}

	public void Start()
	{
		if (!Enabled)
		{
			return;
		}
		TelemetryState? state = State();
		if (state is null)
		{
			return;
		}
		// Disk reads and the launch bookkeeping run off the caller's thread; Start itself returns
		// immediately.
		_ = Task.Run(() =>
		{
			// First, before anything can overwrite the proof: how this version was installed.
			string? how = TakeSetupMarker(_dataDirectory, _channel);
			IReadOnlyList<TelemetryEvent> launched;
			lock (_stateGate)
			{
				// A state that has never recorded a version marks the first launch; this later
				// gates the first-run link.
				_firstLaunch = state.LastVersion is null;
				launched = TelemetryLifecycle.OnLaunch(state, Version, DateTimeOffset.UtcNow, how);
			}
			SaveState();
			Enqueue(launched);
			// The send loop is started only after the launch events are queued, so its first pass
			// can include them.
			_ = LoopAsync(_stop.Token);
		});
	}
	public void Track(string name, Dictionary<string, string>? props = null)
	{
		if (!Enabled)
		{
			return;
		}
		_ = Task.Run(() => Enqueue([TelemetryEvent.Create(name, Version, DateTimeOffset.UtcNow, props)]));
	}

	public void OptimizationApplied(int optimizationId)
	{
		if (!Enabled)
		{
			return;
		}
		_ = Task.Run(() =>
		{
			TelemetryState? state = State();
			if (state is null)
			{
				return;
			}
			IReadOnlyList<TelemetryEvent> events;
			lock (_stateGate)
			{
				events = TelemetryLifecycle.OnOptimizationApplied(state, Version, DateTimeOffset.UtcNow, optimizationId);
			}
			SaveState();
			Enqueue(events);
		});
	}

	/// <summary>Toggling the pings off drops what is queued, matching what Settings has always promised.</summary>
	public void OptedOut()
	{
		// Runs in the background because clearing touches the queue file.
		_ = Task.Run(_queue.Clear);
	}

	private void Enqueue(IEnumerable<TelemetryEvent> events)
	{
		try
		{
			_queue.Enqueue(events, Version);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Best-effort: a full or broken queue drops a diagnostic, never the app.
		}
	}

	private async Task LoopAsync(CancellationToken ct)
	{
		try
		{
			// Let startup settle before the first contact.
			await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
			while (!ct.IsCancellationRequested)
			{
				TelemetryOutcome outcome;
				bool drain;
				if (Enabled)
				{
					try
					{
						(outcome, drain) = await FlushOnceAsync(ct).ConfigureAwait(false);
					}
					catch (Exception) when (!ct.IsCancellationRequested)
					{
						// A failed pass counts as a failure and the loop goes on, so the queue is
						// sent on a later pass.
						(outcome, drain) = (TelemetryOutcome.Unavailable, false);
					}
				}
				else
				{
					// Opted out mid-run: wait quietly until the opt-out is cleared.
					outcome = TelemetryOutcome.Ok;
					drain = false;
				}
				_failures = outcome is TelemetryOutcome.Ok ? 0 : _failures + 1;
				await Task.Delay(TelemetryBackoff.After(outcome, _failures, drain), ct).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception)
		{
			// Diagnostics never leave the app unable to run or keep running.
		}
	}

	/// <summary>One pass: register if needed, then send the oldest batch. Single-flight, and
	/// visible to tests as the unit of behaviour CI asserts.</summary>
	internal async Task<(TelemetryOutcome outcome, bool drain)> FlushOnceAsync(CancellationToken ct)
	{
		// A zero timeout makes this non-blocking: an overlapping pass returns Ok with no drain
		// instead of waiting its turn.
		if (!await _flush.WaitAsync(0, ct).ConfigureAwait(false))
		{
			return (TelemetryOutcome.Ok, false);
		}
		try
		{
			TelemetryState? state = State();
			if (state is null)
			{
				// Unreadable state counts as a failure so the backoff grows.
				return (TelemetryOutcome.Unavailable, false);
			}
			if (!state.Registered)
			{
				(TelemetryOutcome outcome, bool linkRequested) registered = await _transport.RegisterAsync(state, _channel, Version, Environment.OSVersion.Version.ToString(3), ct).ConfigureAwait(false);
				if (registered.outcome == TelemetryOutcome.Conflict)
				{
					// The reservation was spent by something else: adopt a fresh identity so this
					// install can never be starved by a stale reservation.
					lock (_stateGate)
					{
						// New id and key together; the old pair is dropped for good.
						state.InstanceId = TelemetryState.NewInstanceId();
						state.Key = TelemetryState.NewKey();
					}
					SaveState();
					// Drain is true so the next pass registers again without the full failure
					// delay.
					return (TelemetryOutcome.Unavailable, true);
				}
				if (registered.outcome != TelemetryOutcome.Ok)
				{
					return (registered.outcome, false);
				}
				lock (_stateGate)
				{
					state.Registered = true;
				}
				SaveState();
				if (registered.linkRequested && !state.LinkHandled)
				{
					lock (_stateGate)
					{
						state.LinkHandled = true;
						// The link is offered only on the very first launch of a direct install;
						// LinkHandled makes this decision once per installation.
						state.LinkPending = _firstLaunch && _channel == "direct";
					}
					SaveState();
				}
				if (_signedIn && state.LinkPending)
				{
					await OpenFirstRunLinkAsync(state, ct).ConfigureAwait(false);
				}
			}

			// Peek without removing: events leave the queue only after an Ok or Rejected answer,
			// so a failed send keeps them for retry.
			IReadOnlyList<TelemetryEvent> batch = _queue.Peek(50);
			if (batch.Count == 0)
			{
				return (TelemetryOutcome.Ok, false);
			}
			TelemetryOutcome sent = await _transport.SendAsync(state, batch, ct).ConfigureAwait(false);
			switch (sent)
			{
				// A rejected batch is dropped too; resending it would be rejected forever and
				// block the queue.
				case TelemetryOutcome.Ok or TelemetryOutcome.Rejected:
					_queue.Remove(batch.Select(e => e.Uid));
					break;
				case TelemetryOutcome.Unknown or TelemetryOutcome.Unauthorized:
					// Server-side registration lost (a redeploy): re-register on the next pass.
					lock (_stateGate)
					{
						state.Registered = false;
					}
					SaveState();
					break;
			}
			// Rejected is reported as Ok so it resets the failure count; drain tells the backoff
			// that more is queued.
			return (sent == TelemetryOutcome.Rejected ? TelemetryOutcome.Ok : sent, _queue.Count > 0);
		}
		finally
		{
			_flush.Release();
		}
	}

	public void OnSignedIn()
	{
		if (!Enabled)
		{
			return;
		}
		_signedIn = true;
		TelemetryState? state = State();
		if (state is not null && state.LinkPending)
		{
			_ = Task.Run(async () =>
			{
				try
				{
					await OpenFirstRunLinkAsync(state, _stop.Token).ConfigureAwait(false);
				}
				catch (Exception)
				{
				}
			});
		}
	}
	/// <summary>Requests and opens the first-run link, at most once. A request that fails is not
	/// retried at the next sign-in: one nudge per installation is the whole rule.</summary>
	private async Task OpenFirstRunLinkAsync(TelemetryState state, CancellationToken ct)
	{
		// Clearing LinkPending under the lock before the await makes the sign-in path and the
		// flush path race safely: only one gets through.
		lock (_stateGate)
		{
			if (!state.LinkPending)
			{
				return;
			}
			state.LinkPending = false;
		}
		// Saved before the request, so even a failed request or a crash never offers the link
		// again.
		SaveState();
		string? url = await _transport.RequestLinkAsync(state, ct).ConfigureAwait(false);
		if (url is not null && _openBrowser(url))
		{
			Enqueue([TelemetryEvent.Create(TelemetryEvents.LinkOpened, Version, DateTimeOffset.UtcNow)]);
		}
	}
	public void Dispose()
	{
		// Stops the loop and any pending delay.
		_stop.Cancel();
		_stop.Dispose();
	}

	/// <summary>Records how the running app was installed, for the next launch to report. Written
	/// by the MSIX <c>first-run.cmd</c> on setup, and by the shell when an update completes.</summary>
	public static void WriteSetupMarker(string dataDirectory, string how)
	{
		try
		{
			Directory.CreateDirectory(dataDirectory);
			File.WriteAllText(Path.Combine(dataDirectory, MarkerFile), how);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Missing proof only lowers an acquisition parameter's fidelity, never correctness.
		}
	}

	/// <summary>Reads and removes the marker. No marker means a normal launch: <c>store</c> for the
	/// Store build, otherwise nothing to attribute.</summary>
	public static string? TakeSetupMarker(string dataDirectory, string channel)
	{
		string path = Path.Combine(dataDirectory, MarkerFile);
		try
		{
			if (!File.Exists(path))
			{
				// With no marker, a store install still attributes its launch to "store"; other
				// channels report nothing.
				return channel == "store" ? "store" : null;
			}
			string how = File.ReadAllText(path).Trim();
			// Deleted once read, so a marker is reported on one launch only.
			File.Delete(path);
			// Any other content is discarded rather than reported.
			return how is "setup" or "update" ? how : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}
}
