/*
 * Interfaces over machine facilities: registry, services, Intel and NVIDIA driver settings, power
 * schemes, files, external commands, displays, DNS, devices and hardware facts. Tweak code can
 * reach the system through these instead of calling the OS directly. Several reads return nullable
 * values (RegValue?, uint?) and leave room for a value that is absent. IFileStore exposes
 * IsSimulated so that callers can tell whether writes reach the real file system.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Obderel.Core.Platform;

/// <summary>
/// Covers the standard registry value types, from DWord to Binary.
/// </summary>
public enum RegKind { DWord, QWord, String, ExpandString, MultiString, Binary }

/// <summary>
/// Only the machine-wide and per-user hives are addressable.
/// </summary>
public enum Hive { LocalMachine, CurrentUser }

public interface IRegistry
{
    RegValue? Get(RegPath path);
    void Set(RegPath path, RegValue value);
    void Delete(RegPath path);
    /// <summary>
    /// Key checks and enumeration take a hive and key path, while value access goes through
    /// RegPath.
    /// </summary>
    bool KeyExists(Hive hive, string key);
    IReadOnlyList<string> SubKeys(Hive hive, string key);
}

public interface IServiceControl
{
    bool Exists(string name);
    bool IsRunning(string name);
    void Stop(string name);
    void Start(string name);
}

public interface IIntelDriver
{
    bool IsAvailable { get; }
    /// <summary>
    /// Both calls take a feature and a value-type code, and SetFeature reports its outcome as a
    /// bool.
    /// </summary>
    uint? GetFeature(uint feature, uint valueType);
    bool SetFeature(uint feature, uint valueType, uint value);
}

public interface INvidiaDriver
{
    bool IsAvailable { get; }

    /// <summary>
    /// Settings are addressed at three scopes: global, a named driver profile, or a single
    /// executable. Of the setters, only SetApp returns a bool.
    /// </summary>
    uint? GetGlobal(uint settingId);
    void SetGlobal(uint settingId, uint value);
    void RestoreGlobalDefault(uint settingId);

    uint? GetProfile(string profile, uint settingId);
    void SetProfile(string profile, uint settingId, uint value);
    void RestoreProfileDefault(string profile, uint settingId);

    uint? GetApp(string exe, uint settingId);
    bool SetApp(string exe, uint settingId, uint value);
    void RestoreAppDefault(string exe, uint settingId);
}

public interface IPowerManager
{
    Guid GetActiveScheme();
    void SetActiveScheme(Guid scheme);
    IReadOnlyList<PowerScheme> ListSchemes();
    /// <summary>
    /// AC and DC values are read and written separately for each scheme, subgroup and setting GUID
    /// triple.
    /// </summary>
    uint? ReadAc(Guid scheme, Guid subgroup, Guid setting);
    uint? ReadDc(Guid scheme, Guid subgroup, Guid setting);
    void WriteAc(Guid scheme, Guid subgroup, Guid setting, uint value);
    void WriteDc(Guid scheme, Guid subgroup, Guid setting, uint value);
    /// <summary>
    /// Returns the GUID of the newly created copy.
    /// </summary>
    Guid Duplicate(Guid source, string name, string description);
    void Delete(Guid scheme);
}

public interface IFileStore
{
    string ReadText(string path);
    void WriteText(string path, string content);
    void SetReadOnly(string path, bool readOnly);
    bool IsSimulated { get; }
}

public interface ICommandRunner
{
    /// <summary>
    /// The timeout is optional and defaults to null.
    /// </summary>
    CommandResult Run(string fileName, string arguments, System.TimeSpan? timeout = null);
}

public interface IDisplayManager
{
    IReadOnlyList<DisplayInfo> List();
    void SetMode(string deviceName, DisplayMode mode);
}

public interface IDnsManager
{
    IReadOnlyList<AdapterDns> GetAdapters();
    void SetServers(string settingId, string[]? servers);
}

public interface IDeviceManager
{
    IReadOnlyList<DeviceInfo> Enumerate();
    void SetEnabled(string instanceId, bool enabled);
}

public interface IHardwareInfo
{
    IReadOnlyList<GpuInfo> Gpus { get; }
    string CpuName { get; }
    ulong TotalMemoryKb { get; }
    bool IsLaptop { get; }
    IReadOnlyList<NetAdapterKey> PhysicalNetAdapters { get; }
    IReadOnlyList<string> ActiveInterfaceIds { get; }
}
