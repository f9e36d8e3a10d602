namespace Obderel.Core.Tweaks;

/// <summary>
/// One game setting: a key and the value to set it to.
/// </summary>
public sealed record GameSetting(string Key, string Value);
