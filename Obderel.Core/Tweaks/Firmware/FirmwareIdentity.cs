using System.Management;
using System.Runtime.InteropServices;

namespace Obderel.Core.Tweaks.Firmware;

/// <summary>Which board and BIOS this is, and how Windows started on it. Compared by value.</summary>
public sealed record FirmwareIdentity(
    string BoardManufacturer,
    string BoardProduct,
    string BiosVendor,
    string BiosVersion,
    bool UefiBoot,
    bool IsLaptop);

/// <summary>Reads the <see cref="FirmwareIdentity"/> of this PC from WMI and the firmware type.</summary>
public static class FirmwareIdentityProbe
{
    private const uint FirmwareTypeUefi = 2;

    [DllImport("kernel32.dll")]
    private static extern bool GetFirmwareType(out uint firmwareType);

    /// <summary>The board (Win32_BaseBoard) and BIOS (Win32_BIOS); null when nothing can be identified.</summary>
    public static FirmwareIdentity? Read(bool isLaptop)
    {
        try
        {
            var (maker, product) = First("SELECT Manufacturer, Product FROM Win32_BaseBoard", "Manufacturer", "Product");
            var (vendor, version) = First("SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS", "Manufacturer", "SMBIOSBIOSVersion");
            if (maker.Length + product.Length + vendor.Length + version.Length == 0) return null;
            return new FirmwareIdentity(maker, product, vendor, version, IsUefi(), isLaptop);
        }
        catch (Exception ex) when (ex is ManagementException or PlatformNotSupportedException or COMException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static (string, string) First(string query, string first, string second)
    {
        using var searcher = new ManagementObjectSearcher(query);
        foreach (ManagementObject o in searcher.Get())
            using (o)
                return ((o[first] as string ?? "").Trim(), (o[second] as string ?? "").Trim());
        return ("", "");
    }

    private static bool IsUefi()
    {
        try { return GetFirmwareType(out var type) && type == FirmwareTypeUefi; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }
}
