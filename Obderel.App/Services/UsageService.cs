using System.IO;
using Obderel.Api;

namespace Obderel.App.Services;

/// <summary>
/// Derives the one daily ping from local activity and sends it when online. Disabled and
/// mock builds send nothing, and nothing identifying is stored or reported: the only value is a
/// random per client ID, and the local store keeps a single "last day" plus that ID.
/// </summary>
public sealed class UsageService
{
	/// <summary>
	/// Sends today's ping when one is due.
	/// </summary>
	public async Task ReportLaunchAsync()
	{
		// Same gate as telemetry: demo or opted out sends nothing and writes nothing.
		if (_isDemo || !_settings.UsagePings)
		{
			return;
		}
		try
		{
			UsageState state = UsageTracker.Load(_path);
			if (!File.Exists(_path))
			{
				// Persist the randomly generated ID a first time, so later reports reuse it.
				UsageTracker.Save(_path, state);
			}
			DateOnly today = DateOnly.FromDateTime(DateTime.UtcNow);
			// Returns null when today's ping was already sent, which keeps it to one per UTC day.
			UsagePing? ping = UsageTracker.Next(state, AppServices.Version, Environment.OSVersion.Version.ToString(3), today);
			if (ping is null)
			{
				return;
			}
			await _api.SendUsageAsync(ping);
			// Marked sent only after the send succeeds; a failure throws before this and leaves
			// the ping due for the next launch.
			UsageTracker.MarkSent(state, ping, today);
			UsageTracker.Save(_path, state);
		}
		catch (Exception)
		{
			// Best-effort: a broken store never surfaces to the user and is retried next launch.
		}
	}

	public UsageService(IObderelApi api, AppSettings settings, string dataDirectory, bool isDemo)
	{
		_api = api;
		_settings = settings;
		_isDemo = isDemo;
		// The same file TelemetryService reads to adopt the usage id.
		_path = Path.Combine(dataDirectory, "usage.json");
	}
	private readonly IObderelApi _api;
	private readonly AppSettings _settings;
	private readonly bool _isDemo;
	private readonly string _path;
}
