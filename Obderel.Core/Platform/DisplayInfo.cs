namespace Obderel.Core.Platform;

/// <summary>
/// One connected display: its device name and label, its current mode, the fastest mode
/// available, whether it is the primary display, and optionally a faster mode at a lower
/// resolution.
/// </summary>
public sealed record DisplayInfo(
    string DeviceName,
    string Label,
    DisplayMode Current,
    DisplayMode Fastest,
    bool IsPrimary,
    DisplayMode? FasterAtLowerResolution = null);
