using Velopack;

namespace Obderel.App.Services;

/// <summary>The outcome of one background check. <see cref="Version"/> is set only when
/// <see cref="Ready"/> (an update is downloaded and waiting to apply).</summary>
public enum UpdateCheckStatus
{
	/// <summary>The build cannot check for or apply updates (not installed by the Setup package).</summary>
	NotSupported,

	/// <summary>Checked; no newer version published.</summary>
	UpToDate,

	/// <summary>An update is downloaded and will apply on restart.</summary>
	Ready,

	/// <summary>The check failed.</summary>
	Failed,
}

/// <summary>A check's outcome. <see cref="Version"/> is set only for a ready update.</summary>
public sealed record UpdateCheck(UpdateCheckStatus Status, string? Version = null);

/// <summary>
/// Background self-update through Velopack, against the update channel configured at build time.
/// In a simulated run the service makes no network calls and reports a fixed simulated version,
/// so the local update flow is exercisable.
/// A check downloads in the background and applies on the next restart; it never disrupts a run.
/// </summary>
public sealed class UpdateService
{
	public UpdateService(string? feedUrl, bool simulate = false)
	{
		_feedUrl = feedUrl;
		_simulate = simulate;
	}

	/// <summary>The configured feed. Seeds the updater; leave null to keep the updater to its own.</summary>
	private readonly string? _feedUrl;

	private readonly bool _simulate;

	/// <summary>
	/// Higher than any real build, so the simulated check always looks like an upgrade.
	/// </summary>
	private const string SimulatedVersion = "9.9.9"; // beyond the current build, like the mock backend's release

	/// <summary>The environment variable that, when set, overrides the configured feed.</summary>
	public const string FeedVariable = "OBDEREL_UPDATE_FEED";

	public bool IsSimulated => _simulate;

	/// <summary>The version downloaded and waiting to apply on restart, once a check has found one.</summary>
	public string? ReadyVersion { get; private set; }

	/// <summary>
	/// Raised (from the background) when a newer build has been downloaded and will apply on
	/// restart. Additive: the shell uses it to tell the user while the app is running; a consumer
	/// that never subscribes sees no change.
	/// </summary>
	public event EventHandler? ReadyVersionChanged;

	private readonly SemaphoreSlim _gate = new(1, 1);

	/// <summary>Whether the build can check and apply updates: an installed Velopack build (there is
	/// no update program in a portable or development build).</summary>
	public bool CanSelfUpdate
	{
		get
		{
			// A simulated run claims support so that the update UI can be exercised.
			if (_simulate)
			{
				return true;
			}
			try
			{
				// Any failure building or querying the manager counts as not installed.
				return Manager().IsInstalled;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Checks the update channel and downloads any newer version; the update applies on the next
	/// restart. A no-op when the build cannot update (a portable build), when no channel is
	/// configured, or when it is already up to date.
	/// </summary>
	/// <returns>The version downloaded and waiting on restart, or <c>null</c>.</returns>
	public async Task<string?> PrepareUpdateAsync()
	{
		// A simulated run never reports a version from here, so nothing is staged for real.
		if (!_simulate)
		{
			UpdateCheck check = await CheckAsync().ConfigureAwait(false);
			if (check is { Status: UpdateCheckStatus.Ready, Version: { } version })
			{
				return version;
			}
		}
		return null;
	}

	/// <summary>Checks the channel and downloads any newer version. The download is one-start (single
	/// flight): a check already in flight is awaited rather than run twice. Reports nothing to the
	/// UI on its own; the caller renders the outcome.</summary>
	public async Task<UpdateCheck> CheckAsync()
	{
		// Callers queue on the gate, so overlapping checks run one after another; a later one
		// usually finds the download already pending.
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			if (_simulate)
			{
				// A short pause so the simulated check looks like real work in the UI.
				await Task.Delay(1200).ConfigureAwait(false);
				return Ready(SimulatedVersion);
			}
			UpdateManager manager = Manager();
			if (!manager.IsInstalled)
			{
				return new UpdateCheck(UpdateCheckStatus.NotSupported);
			}
			// An already-downloaded update is waiting on restart; surface it rather than re-downloading.
			if (manager.UpdatePendingRestart is { } pending)
			{
				return Ready(pending.Version.ToString());
			}
			UpdateInfo? update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
			if (update is null)
			{
				return new UpdateCheck(UpdateCheckStatus.UpToDate);
			}
			// Download in the background; it applies on the next restart.
			await manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
			return Ready(update.TargetFullRelease.Version.ToString());
		}
		catch (Exception)
		{
			// Any failure, network or Velopack, is reduced to Failed; callers never see
			// exceptions.
			return new UpdateCheck(UpdateCheckStatus.Failed);
		}
		finally
		{
			_gate.Release();
		}
	}

	public bool ApplyAndRestart()
	{
		if (_simulate)
		{
			// Nothing to apply; a "restart" has no meaning in the simulated build.
			return false;
		}
		try
		{
			UpdateManager manager = Manager();
			// Only an update already downloaded is applied; this never starts a download itself.
			if (manager.IsInstalled && manager.UpdatePendingRestart is { } pending)
			{
				manager.ApplyUpdatesAndRestart(pending);
				return true;
			}
		}
		catch (Exception)
		{
			// A failed apply leaves the app running on the current version.
		}
		return false;
	}

	private UpdateManager Manager()
	{
		// An env override first: it lets the packaged build be pointed at a local/test update feed
		// to verify the file-feed self-update end to end, without a real release channel. An
		// absent/empty var leaves production behaviour exactly as configured.
		string? overrideFeed = Environment.GetEnvironmentVariable(FeedVariable);
		// An empty variable counts as unset.
		string? feed = string.IsNullOrEmpty(overrideFeed) ? _feedUrl : overrideFeed;
		return new UpdateManager(feed);
	}

	private UpdateCheck Ready(string version)
	{
		// Notify only when the version is NEW. A background check re-detects the same already-
		// downloaded build on every later pass; re-raising then would flap the restart prompt and
		// re-post a stale notification each time.
		if (ReadyVersion != version)
		{
			ReadyVersion = version;
			// Raised on whichever thread ran the check; subscribers must marshal to the UI
			// themselves.
			ReadyVersionChanged?.Invoke(this, EventArgs.Empty);
		}
		return new UpdateCheck(UpdateCheckStatus.Ready, version);
	}
}
