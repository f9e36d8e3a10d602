namespace Obderel.Core.Tweaks.Firmware;

/// <summary>An exported BIOS script, the tool's output, and where it was saved.</summary>
public sealed record ScewinExport(string Script, string ToolOutput, string? SavedPath = null);

/// <summary>A change written to the BIOS, and whether reading it back confirmed it.</summary>
public sealed record ScewinWrittenChange(string SettingId, FirmwareChange Change, bool Verified, string? ReadBackCode = null);
