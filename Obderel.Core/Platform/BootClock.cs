using System.Management;

namespace Obderel.Core.Platform;

/// <summary>
/// When this PC last started. <see cref="Kernel"/> is the running Windows' own boot; with Fast
/// Startup a shutdown only hibernates the kernel, so the firmware (and with it the BIOS settings)
/// runs again later than that, at <see cref="Firmware"/>.
/// </summary>
public static class BootClock
{
    /// <summary>When the running OS booted.</summary>
    public static DateTimeOffset Kernel => DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    private static readonly Lazy<DateTimeOffset?> LastFirmwareStart = new(ReadLastFirmwareStart);

    /// <summary>When the firmware last ran; <see cref="Kernel"/> where that can't be told.</summary>
    public static DateTimeOffset Firmware =>
        LastFirmwareStart.Value is { } started && started > Kernel ? started : Kernel;

    /// <summary>
    /// Kernel-Boot event 27 ("the boot type was ...") is logged at every start from the firmware,
    /// a Fast Startup resume included; the newest one is the firmware's last run.
    /// </summary>
    private static DateTimeOffset? ReadLastFirmwareStart()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT TimeGenerated FROM Win32_NTLogEvent WHERE Logfile = 'System' " +
                "AND SourceName = 'Microsoft-Windows-Kernel-Boot' AND EventCode = 27");
            DateTimeOffset? newest = null;
            foreach (ManagementObject o in searcher.Get())
                using (o)
                {
                    if (o["TimeGenerated"] is not string dmtf) continue;
                    DateTimeOffset at = ManagementDateTimeConverter.ToDateTime(dmtf);
                    if (newest is null || at > newest) newest = at;
                }
            return newest;
        }
        catch (Exception ex) when (ex is ManagementException or PlatformNotSupportedException
            or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }
}
