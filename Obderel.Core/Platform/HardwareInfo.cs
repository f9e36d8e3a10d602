using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace Obderel.Core.Platform;

/// <summary>
/// The host's hardware inventory, enumerated lazily and cached: GPUs (WMI plus the driver
/// key from the registry), CPU + RAM + chassis type (WMI), and physical wired/wireless
/// network adapters (registry). Touching a property enumerates; nothing is enumerated at
/// construction.
/// </summary>
public sealed class HardwareInfo : IHardwareInfo
{
    // The adapter-class subkey holding one numbered key per network adapter.
    private const string NetClass =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    private readonly Lazy<IReadOnlyList<GpuInfo>> _gpus;
    private readonly Lazy<(string Cpu, ulong MemoryKb, bool Laptop)> _system;
    private readonly Lazy<IReadOnlyList<NetAdapterKey>> _nics;

    /// <param name="registry">Registry used to look up GPU driver keys and NIC keys.</param>
    public HardwareInfo(IRegistry registry)
    {
        // Each loader runs at most once, on first access. In the default Lazy mode, an exception
        // it throws is cached and rethrown on later reads.
        _gpus = new Lazy<IReadOnlyList<GpuInfo>>(() => LoadGpus(registry));
        _system = new Lazy<(string, ulong, bool)>(LoadSystem);
        _nics = new Lazy<IReadOnlyList<NetAdapterKey>>(() => LoadNics(registry));
    }

    /// <inheritdoc />
    public IReadOnlyList<GpuInfo> Gpus => _gpus.Value; // WMI: Win32_VideoController

    /// <inheritdoc />
    public string CpuName => _system.Value.Cpu; // WMI: Win32_Processor

    /// <inheritdoc />
    public ulong TotalMemoryKb => _system.Value.MemoryKb; // WMI: Win32_OperatingSystem

    /// <inheritdoc />
    public bool IsLaptop => _system.Value.Laptop; // WMI: Win32_SystemEnclosure chassis types

    /// <inheritdoc />
    public IReadOnlyList<NetAdapterKey> PhysicalNetAdapters => _nics.Value;

    /// <inheritdoc />
    public IReadOnlyList<string> ActiveInterfaceIds
    {
        // This is not cached: every read queries the interfaces again, so it reflects the current
        // link state.
        get
        {
            // Only interfaces that are up count, and loopback and tunnel interfaces are excluded.
            List<NetworkInterface> live = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback
                            or NetworkInterfaceType.Tunnel))
                .ToList();
            List<NetworkInterface> routed = live.Where(HasGateway).ToList();
            // Routed interfaces win. If none has a gateway, every live interface is returned
            // instead, so the list is empty only when nothing is up.
            return (routed.Count > 0 ? routed : live).Select(n => n.Id).ToList();
        }
    }

    // A gateway of 0.0.0.0 or :: counts as "no route".
    private static bool HasGateway(NetworkInterface n)
    {
        // An unspecified gateway address does not mark an interface as routed.
        try
        {
            return n.GetIPProperties().GatewayAddresses.Any(
                g => !g.Address.Equals(System.Net.IPAddress.Any)
                     && !g.Address.Equals(System.Net.IPAddress.IPv6Any));
        }
        catch (NetworkInformationException)
        {
            // An interface whose properties cannot be read is treated as unrouted rather than
            // failing the whole list.
            return false;
        }
    }

    /// <summary>
    /// Enumerate PCI GPUs: WMI names + PNPDeviceID vendor mapping, then the device's driver
    /// key from the enum tree, mapped to its control class key.
    /// Order: discrete first, Intel integrated last.
    /// </summary>
    private static IReadOnlyList<GpuInfo> LoadGpus(IRegistry registry)
    {
        var list = new List<GpuInfo>();
        using (var searcher = new ManagementObjectSearcher(
                   "SELECT Name, PNPDeviceID FROM Win32_VideoController"))
        foreach (ManagementObject mo in searcher.Get())
        using (mo)
        {
            string name = mo["Name"] as string ?? "";
            string? pnp = mo["PNPDeviceID"] as string;
            // Only PCI devices are kept. Controllers with no PNPDeviceID or a non-PCI ID are
            // skipped.
            if (pnp == null || !pnp.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
                continue;
            // The vendor is decided by the first matching vendor ID in the order shown; any other
            // ID maps to Other.
            GpuVendor vendor = pnp.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase)
                ? GpuVendor.Nvidia
                : pnp.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase)
                    ? GpuVendor.Amd
                    : pnp.Contains("VEN_8086", StringComparison.OrdinalIgnoreCase)
                        ? GpuVendor.Intel
                        : GpuVendor.Other;

            var dev = new RegPath(Hive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Enum\" + pnp, "Driver");
            // With no Driver value, the class key is left null while the GPU is still listed.
            string? driver = registry.Get(dev)?.Text;
            // The Driver value is relative to the Class key, so it is appended to that path.
            string? cls = driver is null ? null : @"SYSTEM\CurrentControlSet\Control\Class\" + driver;
            list.Add(new GpuInfo(name, vendor, pnp, cls));
        }
        // Discrete first; Intel (integrated) last.
        return list.OrderBy(g => g.Vendor == GpuVendor.Intel ? 1 : 0).ToList();
    }

    /// <summary>
    /// First CPU name, total visible RAM (KiB), and whether the host is a laptop:
    /// WMI <c>Win32_SystemEnclosure</c> chassis types 8-12/14/18/21/30-32 = portable.
    /// </summary>
    private static (string Cpu, ulong MemoryKb, bool Laptop) LoadSystem()
    {
        // These defaults survive when a query returns no rows, or when WMI throws before the value
        // is read.
        string cpu = "Unknown CPU";
        ulong ram = 0;
        bool laptop = false;
        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
            foreach (ManagementObject mo in searcher.Get())
                using (mo) { cpu = (mo["Name"] as string ?? cpu).Trim(); break; }

            using (var searcher = new ManagementObjectSearcher(
                       "SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
            foreach (ManagementObject mo in searcher.Get())
                using (mo) { ram = Convert.ToUInt64(mo["TotalVisibleMemorySize"]); break; }

            using (var searcher = new ManagementObjectSearcher(
                       "SELECT ChassisTypes FROM Win32_SystemEnclosure"))
            foreach (ManagementObject mo in searcher.Get())
                using (mo)
                {
                    // The laptop flag is ORed across all enclosures, so one portable enclosure is
                    // enough.
                    if (mo["ChassisTypes"] is not ushort[] types) continue;
                    laptop |= Array.Exists(types, t => t is >= 8 and <= 12
                        or 14 or 18 or 21
                        or >= 30 and <= 32);
                }
        }
        catch (ManagementException)
        {
            // WMI unavailable; report defaults.
        }
        // A failure part way leaves the values already read and the defaults for the rest.
        return (cpu, ram, laptop);
    }

    /// <summary>
    /// Physical NICs, read from the network adapter class key (one numbered subkey per
    /// adapter). Only adapters flagged physical in Characteristics (0x4) whose *IfType is
    /// 6 (ethernet) or 71 (802.11) are kept.
    /// </summary>
    private static IReadOnlyList<NetAdapterKey> LoadNics(IRegistry registry)
    {
        var list = new List<NetAdapterKey>();
        foreach (string num in registry.SubKeys(Hive.LocalMachine, NetClass))
        {
            // Only numeric subkeys such as "0001" are adapter instances.
            if (!int.TryParse(num, out _)) continue; // skip Properties + non-numeric keys

            string sub = NetClass + @"\" + num;
            // A missing Characteristics or *IfType reads as 0, which drops the adapter.
            long characteristics = registry.Get(new RegPath(Hive.LocalMachine, sub, "Characteristics"))?.Number ?? 0;
            long ifType = registry.Get(new RegPath(Hive.LocalMachine, sub, "*IfType"))?.Number ?? 0;
            if ((characteristics & 0x4) == 0) continue;                          // not a physical adapter
            if (ifType != 6 && ifType != 71) continue;

            // When DriverDesc is absent, the subkey number is used as the label.
            string label = registry.Get(new RegPath(Hive.LocalMachine, sub, "DriverDesc"))?.Text ?? num;
            list.Add(new NetAdapterKey(sub, label));
        }
        return list;
    }
}
