/*
 * Lists PnP devices by querying WMI, and enables or disables one by running pnputil through the
 * injected command runner, whose exit code and output decide success or the thrown error.
 */
using System.Management;

namespace Obderel.Core.Platform;

/// <summary>
/// IDeviceManager over WMI + pnputil. Enumeration reads Win32_PnPEntity straight off
/// WMI. Disable/enable go through pnputil; exit codes 0 and 3010 (reboot needed)
/// count as success.
/// </summary>
public sealed class WmiDeviceManager : IDeviceManager
{
    private readonly ICommandRunner _commands;

    public WmiDeviceManager(ICommandRunner commands) => _commands = commands;

    public IReadOnlyList<DeviceInfo> Enumerate()
    {
        var list = new List<DeviceInfo>();
        using var searcher = new ManagementObjectSearcher(
            "SELECT DeviceID, Name, HardwareID, ConfigManagerErrorCode FROM Win32_PnPEntity");
        // Each returned ManagementObject is disposed as soon as its properties are copied into a
        // DeviceInfo.
        foreach (ManagementObject d in searcher.Get())
        {
            using (d)
            {
                // Entries without a string DeviceID are skipped, since SetEnabled needs the
                // instance id; a null ConfigManagerErrorCode is read as 0, so that device counts
                // as enabled.
                if (d["DeviceID"] is not string id) continue;
                // ConfigManagerErrorCode 22 means the device is disabled
                list.Add(new DeviceInfo(
                    InstanceId: id,
                    Name: d["Name"] as string ?? "",
                    HardwareIds: d["HardwareID"] as string[] ?? [],
                    Enabled: Convert.ToUInt32(d["ConfigManagerErrorCode"] ?? 0u) != 22u));
            }
        }
        return list;
    }

    public void SetEnabled(string instanceId, bool enabled)
    {
        var arg = enabled ? "/enable-device" : "/disable-device";
        // Double quotes are stripped from the id so it stays one quoted argument; a null id
        // becomes an empty quoted string.
        var r = _commands.Run("pnputil.exe", $"{arg} \"{instanceId?.Replace("\"", "")}\"", timeout: null);
        // Any other code throws, with pnputil's trimmed output in the message.
        if (r.ExitCode is not (0 or 3010))
            throw new InvalidOperationException($"pnputil {arg} failed ({r.ExitCode}): {r.Output.Trim()}");
    }
}
