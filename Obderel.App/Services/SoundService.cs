using System.IO;
using System.Media;

namespace Obderel.App.Services;

/// <summary>
/// Short sounds for moments such as an unlock, from <c>Sounds\&lt;name&gt;.wav</c> beside the app.
/// Silent when sounds are off in Settings, and when the sound file isn't there.
/// </summary>
public sealed class SoundService(AppSettings settings)
{
	public void Play(string name)
	{
		string file = Path.Combine(AppContext.BaseDirectory, "Sounds", name + ".wav");
		if (!settings.Sounds || !File.Exists(file))
		{
			return;
		}
		try
		{
			using var player = new SoundPlayer(file);
			player.Play();
		}
		catch (Exception ex) when (ex is IOException or InvalidOperationException or PlatformNotSupportedException)
		{
			// A sound that can't play is no reason to interrupt anything.
		}
	}
}
