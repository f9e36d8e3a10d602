namespace Obderel.Core.Platform;

/// <summary>Physical GPU vendor.</summary>
public enum GpuVendor { Intel, Nvidia, Amd, Other }

/// <summary>
/// A video controller with its vendor, PnP device id and driver class key.
/// </summary>
public sealed record GpuInfo(string Name, GpuVendor Vendor, string PnpDeviceId, string? ClassKey)
{
    /// <summary>HKLM subkey (under CurrentControlSet\Enum) for the PnP device instance.</summary>
    public string EnumKey => @"SYSTEM\CurrentControlSet\Enum\" + PnpDeviceId;
}

/// <summary>A network adapter's driver class key and its name.</summary>
public sealed record NetAdapterKey(string ClassKey, string Name);
