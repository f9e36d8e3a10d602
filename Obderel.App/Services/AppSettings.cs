using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obderel.Core.Tweaks.Firmware;

namespace Obderel.App.Services;

/// <summary>
/// The preferences the app keeps on this PC, saved as <c>settings.json</c> in the data folder
/// whenever one changes.
/// </summary>
public sealed class AppSettings
{
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

	private string _path = "";

	public bool HasSignedIn { get; set; }
	public bool PopupNotifications { get; set; } = true;
	public bool Sounds { get; set; } = true;
	public bool CreateRestorePoint { get; set; } = true;
	public bool UsagePings { get; set; } = true;

	/// <summary>The options chosen per tweak id, by option key.</summary>
	public Dictionary<int, Dictionary<string, string>> TweakOptions { get; set; } = [];

	/// <summary>The BIOS goal the rows are preselected for; never 0, which matches no goal.</summary>
	public BiosGoal BiosGoal { get; set; } = BiosGoal.Fps;

	/// <summary>No settings were saved on this PC before this launch: a first run.</summary>
	[JsonIgnore]
	public bool IsNewInstall { get; private set; }

	public static AppSettings Load(string dataDirectory)
	{
		string path = Path.Combine(dataDirectory, "settings.json");
		AppSettings settings;
		try
		{
			settings = File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new() : new() { IsNewInstall = true };
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			// Unreadable settings fall back to the defaults; the next change writes them anew.
			settings = new();
		}
		settings._path = path;
		return settings;
	}

	public void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			string tmp = _path + ".tmp";
			File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
			File.Move(tmp, _path, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// A preference that can't be saved still applies for this run.
		}
	}
}
