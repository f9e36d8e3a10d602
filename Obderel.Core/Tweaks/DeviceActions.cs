/*
 * Enables or disables hardware devices chosen by DeviceMatch rules, and records each matched
 * device's instance id and enabled flag so Revert can restore them. Targets enumerates the devices
 * again on every call, so Capture, Apply, IsApplied and Preview each work from the device list as
 * it is at that moment.
 */
using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>Selects devices to enable/disable: by hardware-id prefix (preferred), exact
/// instance id, or friendly name as a fallback.</summary>
public sealed record DeviceMatch(string Label, string? HardwareIdPrefix = null, string? Name = null)
{
    /// <summary>
    /// Matching ignores case. A prefix matches when the instance id or any hardware id starts with
    /// it, and Name must equal the whole device name.
    /// </summary>
    public bool Matches(DeviceInfo d)
        => (HardwareIdPrefix is not null
            && (d.InstanceId.StartsWith(HardwareIdPrefix, StringComparison.OrdinalIgnoreCase)
                || d.HardwareIds.Any(h => h.StartsWith(HardwareIdPrefix, StringComparison.OrdinalIgnoreCase))))
           || (Name is not null && d.Name.Equals(Name, StringComparison.OrdinalIgnoreCase));
}

public sealed record SetDevicesEnabled(DeviceMatch[] Devices, bool Enabled) : TweakAction
{
    public override string Key => "devices:" + string.Join(",", Devices.Select(d => d.Label));

    public override bool NeedsRestart => true;

    private IEnumerable<DeviceInfo> Targets(SystemContext s)
        => s.Devices.Enumerate().Where(d => Devices.Any(m => m.Matches(d)));

    public override JsonNode Capture(SystemContext s)
        => Snap(Targets(s).Select(d => new DeviceState(d.InstanceId, d.Enabled)).ToArray());

    public override void Apply(SystemContext s)
    {
        foreach (var d in Targets(s))
            if (d.Enabled != Enabled)
                s.Devices.SetEnabled(d.InstanceId, Enabled);
    }

    public override void Revert(SystemContext s, JsonNode snapshot)
    {
        foreach (var st in Read<DeviceState[]>(snapshot) ?? [])
        {
            // A failure on one device is swallowed so the remaining recorded devices are still
            // restored.
            try { s.Devices.SetEnabled(st.InstanceId, st.Enabled); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// When no matching devices are present, All returns true, so the tweak counts as applied.
    /// </summary>
    public override bool IsApplied(SystemContext s) => Targets(s).All(d => d.Enabled == Enabled);

    public override ChangePreview Preview(SystemContext s)
    {
        var targets = Targets(s).ToList();
        var current = targets.Count == 0 ? "(none present)" : string.Join(", ", targets.Select(d => d.Name).Distinct());
        return new ChangePreview("Devices", current, Enabled ? "Enabled" : "Disabled", targets.All(d => d.Enabled == Enabled));
    }

    private sealed record DeviceState(string InstanceId, bool Enabled);
}
