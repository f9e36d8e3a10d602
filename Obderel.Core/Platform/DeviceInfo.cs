namespace Obderel.Core.Platform;

/// <summary>One enumerated PnP device (Win32_PnPEntity).</summary>
public sealed record DeviceInfo(string InstanceId, string Name, string[] HardwareIds, bool Enabled);
