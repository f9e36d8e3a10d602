using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Obderel.Api;

namespace Obderel.App.Services;

/// <summary>
/// The server's remote config: the cached copy first, then whatever a refresh brings. Cached as
/// <c>config.json</c> in the data folder; a refresh that fails or brings nothing keeps the current one.
/// </summary>
public sealed class RemoteConfigService(IObderelApi api, string dataDirectory) : ObservableObject
{
	private readonly string _path = Path.Combine(dataDirectory, "config.json");

	/// <summary>Never null: until something is known, nothing is paused.</summary>
	public RemoteConfig Current
	{
		get;
		private set => SetProperty(ref field, value);
	} = new();

	public void LoadCached()
	{
		try
		{
			if (File.Exists(_path) && JsonSerializer.Deserialize<RemoteConfig>(File.ReadAllText(_path)) is { } cached)
			{
				Current = cached;
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
		}
	}

	/// <summary>Its task is discarded by the caller, so it swallows its own failures.</summary>
	public async Task RefreshAsync()
	{
		try
		{
			if (await api.GetRemoteConfigAsync() is not { } fresh)
			{
				return;
			}
			Current = fresh;
			Directory.CreateDirectory(dataDirectory);
			File.WriteAllText(_path, JsonSerializer.Serialize(fresh));
		}
		catch (Exception)
		{
			// Offline or a bad answer: the cached config stays in force.
		}
	}
}
