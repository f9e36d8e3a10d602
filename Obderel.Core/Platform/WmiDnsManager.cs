using System.Management;
using System.Net.NetworkInformation;

namespace Obderel.Core.Platform;

/// <summary>One IP-enabled adapter and its configured (static) DNS servers — the DHCP list isn't here.</summary>
public sealed record AdapterDns(string SettingId, string Description, string[] StaticServers);

/// <summary>IDnsManager over the public WMI contract. Needs Administrator to change DNS.</summary>
public sealed class WmiDnsManager : IDnsManager
{
    public IReadOnlyList<AdapterDns> GetAdapters()
    {
        // Adapters are identified by the persistent SettingID GUID; filter WMI to the ones
        // that are actually up (NetworkInterface.OperationalStatus.Up).
        var upIds = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.Id) // the SettingID GUID
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var list = new List<AdapterDns>();
        using var searcher = new ManagementObjectSearcher(
            "SELECT SettingID, Description FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE");
        foreach (ManagementObject mo in searcher.Get())
        {
            using (mo)
            {
                var settingId = mo["SettingID"] as string;
                // Only adapters that are up and not loopback are kept, matched by SettingID
                // ignoring case; WMI configurations with no SettingID are dropped.
                if (settingId is null || !upIds.Contains(settingId)) continue;

                list.Add(new AdapterDns(
                    SettingId: settingId,
                    Description: mo["Description"] as string ?? settingId,
                    StaticServers: ReadStaticServers(settingId)));
            }
        }
        return list;
    }

    /// <summary>The adapter's static DNS, from TcpipParameters. Absent value ⇒ DHCP (empty array).</summary>
    private static string[] ReadStaticServers(string settingId)
    {
        // HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{GUID}\NameServer
        var path = new RegPath(Hive.LocalMachine,
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + settingId,
            "NameServer");
        var v = new WindowsRegistry().Get(path);
        // A missing value or missing key gives null, which, like blank text, yields an empty
        // array.
        var raw = v?.Text;
        return string.IsNullOrWhiteSpace(raw)
            ? []
            : raw.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries); // comma- or space-separated
    }

    /// <summary>Passing null (or an empty array) reverts that adapter to DHCP.</summary>
    public void SetServers(string settingId, string[]? servers)
    {
        using var searcher = new ManagementObjectSearcher(
            $"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID = '{settingId.Replace("'", "")}'");
        foreach (ManagementObject mo in searcher.Get())
        {
            using (mo)
            {
                var args = mo.GetMethodParameters("SetDNSServerSearchOrder");
                // null/empty ⇒ clear static DNS back to DHCP (ReturnValue 1 = reboot required)
                args["DNSServerSearchOrder"] = (servers is { Length: > 0 }) ? servers : null;
                var result = mo.InvokeMethod("SetDNSServerSearchOrder", args, null);
                // 0 is success and 1 means success pending reboot; every other code throws.
                var rc = Convert.ToUInt32(result["ReturnValue"]);
                if (rc != 0 && rc != 1) throw new InvalidOperationException($"SetDNSServerSearchOrder returned {rc}.");
            }
        }
    }
}
