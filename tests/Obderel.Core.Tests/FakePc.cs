/*
 * Builds an in-memory PC for the core tests. Each fake keeps its state in public lists, sets or
 * dictionaries that a test can seed and inspect, and its interface methods read and write that
 * same state. FakePc gathers the fakes into one SystemContext, adds the sandbox's command runner
 * over a fresh temp folder, and builds a Journal and TweakEngine over a journal file in that
 * folder. Relaunch swaps only the journal and engine, so state written through one engine is seen
 * by the next. Serve sits behind an HttpClient and answers like a download server.
 */
using System.Net;
using Obderel.Core.Platform;
using Obderel.Core.Tweaks;

// Tests set environment variables for game-file patterns and share one engine gate.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obderel.Core.Tests;

/// <summary>An in-memory PC behind the platform interfaces, with the sandbox's own commands.</summary>
public sealed class FakePc : IDisposable
{
    /// <summary>
    /// Each FakePc gets its own temp directory. It holds the journal, the backups folder and the
    /// sandbox, and Dispose deletes it recursively.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("obderel-core-").FullName;
    public FakeRegistry Registry { get; } = new();
    public FakePower Power { get; } = new();
    public FakeServices Services { get; } = new();
    public FakeDevices Devices { get; } = new();
    public FakeDns Dns { get; } = new();
    public FakeDisplays Displays { get; } = new();
    public FakeNvidia Nvidia { get; } = new();
    public FakeIntel Intel { get; } = new();
    public FakeHardware Hardware { get; } = new();
    /// <summary>
    /// The engine reaches this list through a lambda that returns the same instance, so games a
    /// test adds after construction are visible whenever the engine asks.
    /// </summary>
    public List<string> Games { get; } = [];
    public SystemContext Context { get; }
    public Journal Journal { get; private set; }
    public TweakEngine Engine { get; private set; }

    public FakePc()
    {
        Context = new SystemContext
        {
            Registry = Registry,
            Commands = SandboxSystem.Create(Dir).Commands,
            Services = Services,
            Power = Power,
            Devices = Devices,
            Dns = Dns,
            Nvidia = Nvidia,
            Intel = Intel,
            Hardware = Hardware,
            Display = Displays,
            BackupDirectory = Path.Combine(Dir, "backups"),
        };
        Journal = new Journal(JournalPath);
        Engine = new TweakEngine(Context, Journal, () => Games, new HttpClient());
    }

    public string JournalPath => Path.Combine(Dir, "journal.json");

    /// <summary>A new engine over a journal read back from disk, as the next launch has.</summary>
    public void Relaunch()
    {
        // The context and every fake are kept, so registry, power and other state carry over. Only
        // the Journal and engine are rebuilt over the same JournalPath.
        Journal = new Journal(JournalPath);
        Engine = new TweakEngine(Context, Journal, () => Games, new HttpClient());
    }

    /// <summary>
    /// Shorthand for a Toggle tweak.
    /// </summary>
    public static TweakDefinition Tweak(int id, params TweakAction[] actions) => Tweak(id, TweakKind.Toggle, actions);

    /// <summary>
    /// Build ignores its argument and hands back the same actions array on every call. The title is
    /// "Test " plus the id, so id 7 gives "Test 7".
    /// </summary>
    public static TweakDefinition Tweak(int id, TweakKind kind, params TweakAction[] actions) => new()
    {
        Id = id, Title = "Test " + id, Summary = "", Category = TweakCategory.Fps, Cost = 1, Kind = kind, Build = _ => actions,
    };

    public void Dispose() => Directory.Delete(Dir, true);
}

public sealed class FakeRegistry : IRegistry
{
    public Dictionary<string, RegValue> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Builds the storage key as hive, key, a double backslash, then the value name, so hive H, key
    /// K and name N give "H\K\\N". KeyExists matches on the prefix "H\K\", which covers K's own
    /// values and values under deeper subkeys such as "H\K\S\\N". The trailing backslash stops key
    /// "K" from matching "H\KX\\N".
    /// </summary>
    private static string Id(RegPath p) => $"{p.Hive}\\{p.Key}\\\\{p.Name}";
    public RegValue? this[Hive hive, string key, string name]
    {
        get => Get(new RegPath(hive, key, name));
        // Assigning null deletes the value instead of storing it.
        set { if (value is null) Delete(new RegPath(hive, key, name)); else Set(new RegPath(hive, key, name), value); }
    }
    public RegValue? Get(RegPath path) => Values.GetValueOrDefault(Id(path));
    public void Set(RegPath path, RegValue value) => Values[Id(path)] = value;
    public void Delete(RegPath path) => Values.Remove(Id(path));
    public bool KeyExists(Hive hive, string key) => Values.Keys.Any(k => k.StartsWith($"{hive}\\{key}\\", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Always empty, whatever values are stored under the key.
    /// </summary>
    public IReadOnlyList<string> SubKeys(Hive hive, string key) => [];
}

public sealed class FakePower : IPowerManager
{
    /// <summary>
    /// Fresh random GUIDs per test process, shared by every FakePc in it.
    /// </summary>
    public static readonly Guid Sub = Guid.NewGuid(), Setting = Guid.NewGuid();
    public Guid Active { get; set; } = PowerGuids.Balanced;
    public List<PowerScheme> Schemes { get; } = [new(PowerGuids.Balanced, "Balanced"), new(PowerGuids.HighPerformance, "High performance")];
    /// <summary>
    /// Only AC values are kept; ReadDc always answers null and WriteDc discards its value.
    /// </summary>
    public Dictionary<(Guid Scheme, Guid Sub, Guid Setting), uint> Ac { get; } = new();
    public Guid GetActiveScheme() => Active;
    public void SetActiveScheme(Guid scheme) => Active = scheme;
    public IReadOnlyList<PowerScheme> ListSchemes() => Schemes.ToList();
    public uint? ReadAc(Guid scheme, Guid subgroup, Guid setting) => Ac.TryGetValue((scheme, subgroup, setting), out var v) ? v : null;
    public uint? ReadDc(Guid scheme, Guid subgroup, Guid setting) => null;
    public void WriteAc(Guid scheme, Guid subgroup, Guid setting, uint value) => Ac[(scheme, subgroup, setting)] = value;
    public void WriteDc(Guid scheme, Guid subgroup, Guid setting, uint value) { }
    public Guid Duplicate(Guid source, string name, string description)
    {
        var id = Guid.NewGuid();
        Schemes.Add(new PowerScheme(id, name));
        // ToList snapshots the source scheme's entries first, because adding to a Dictionary while
        // enumerating it throws InvalidOperationException.
        foreach (var (key, value) in Ac.Where(kv => kv.Key.Scheme == source).ToList()) Ac[(id, key.Sub, key.Setting)] = value;
        return id;
    }
    /// <summary>
    /// Leaves the scheme's Ac entries and Active untouched.
    /// </summary>
    public void Delete(Guid scheme) => Schemes.RemoveAll(s => s.Id == scheme);
}

public sealed class FakeServices : IServiceControl
{
    public HashSet<string> Installed { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Running { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Exists(string name) => Installed.Contains(name);
    public bool IsRunning(string name) => Running.Contains(name);
    /// <summary>
    /// Start and Stop do not check Installed, so a name can run without being installed.
    /// </summary>
    public void Stop(string name) => Running.Remove(name);
    public void Start(string name) => Running.Add(name);
}

public sealed class FakeDevices : IDeviceManager
{
    public List<DeviceInfo> List { get; } = [];
    public IReadOnlyList<DeviceInfo> Enumerate() => List.ToList();
    /// <summary>
    /// Throws for an unknown instance id. Otherwise it replaces the record with a copy, so
    /// DeviceInfo values read earlier keep their old Enabled.
    /// </summary>
    public void SetEnabled(string instanceId, bool enabled)
    {
        var at = List.FindIndex(d => d.InstanceId == instanceId);
        if (at < 0) throw new InvalidOperationException("no such device");
        List[at] = List[at] with { Enabled = enabled };
    }
}

public sealed class FakeDns : IDnsManager
{
    public List<AdapterDns> Adapters { get; } = [];
    public IReadOnlyList<AdapterDns> GetAdapters() => Adapters.ToList();
    /// <summary>
    /// A null server list is stored as an empty array. An unknown settingId gives index -1, and the
    /// indexer then throws ArgumentOutOfRangeException.
    /// </summary>
    public void SetServers(string settingId, string[]? servers)
    {
        var at = Adapters.FindIndex(a => a.SettingId == settingId);
        Adapters[at] = Adapters[at] with { StaticServers = servers ?? [] };
    }
}

public sealed class FakeDisplays : IDisplayManager
{
    public List<DisplayInfo> Displays { get; } = [];
    public IReadOnlyList<DisplayInfo> List() => Displays.ToList();
    public void SetMode(string deviceName, DisplayMode mode)
    {
        var at = Displays.FindIndex(d => d.DeviceName == deviceName);
        Displays[at] = Displays[at] with { Current = mode };
    }
}

public sealed class FakeNvidia : INvidiaDriver
{
    public bool IsAvailable { get; set; } = true;
    public Dictionary<string, uint> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are "scope:id". Global uses an empty scope, so SetGlobal(5, 1) stores ":5"; profiles
    /// use "profile:5" and apps "app game.exe:5".
    /// </summary>
    public uint? GetGlobal(uint settingId) => Get("", settingId);
    public void SetGlobal(uint settingId, uint value) => Values[$":{settingId}"] = value;
    public void RestoreGlobalDefault(uint settingId) => Values.Remove($":{settingId}");
    public uint? GetProfile(string profile, uint settingId) => Get(profile, settingId);
    public void SetProfile(string profile, uint settingId, uint value) => Values[$"{profile}:{settingId}"] = value;
    public void RestoreProfileDefault(string profile, uint settingId) => Values.Remove($"{profile}:{settingId}");
    public uint? GetApp(string exe, uint settingId) => Get("app " + exe, settingId);
    public bool SetApp(string exe, uint settingId, uint value) { Values[$"app {exe}:{settingId}"] = value; return true; }
    public void RestoreAppDefault(string exe, uint settingId) => Values.Remove($"app {exe}:{settingId}");
    private uint? Get(string scope, uint id) => Values.TryGetValue($"{scope}:{id}", out var v) ? v : null;
}

public sealed class FakeIntel : IIntelDriver
{
    public bool IsAvailable { get; set; } = true;
    /// <summary>
    /// Keyed by feature only: valueType is ignored on both reads and writes.
    /// </summary>
    public Dictionary<uint, uint> Features { get; } = new();
    public uint? GetFeature(uint feature, uint valueType) => Features.TryGetValue(feature, out var v) ? v : null;
    public bool SetFeature(uint feature, uint valueType, uint value) { Features[feature] = value; return true; }
}

public sealed class FakeHardware : IHardwareInfo
{
    public List<GpuInfo> GpuList { get; } = [];
    /// <summary>
    /// These properties expose the live lists, so a test's later additions show up.
    /// </summary>
    public IReadOnlyList<GpuInfo> Gpus => GpuList;
    public string CpuName { get; set; } = "Intel(R) Core(TM) i7-13700K";
    /// <summary>
    /// 32 × 1024 × 1024 KB is 33,554,432 KB, that is 32 GiB.
    /// </summary>
    public ulong TotalMemoryKb { get; set; } = 32 * 1024 * 1024;
    public bool IsLaptop { get; set; }
    public List<NetAdapterKey> Nics { get; } = [];
    public IReadOnlyList<NetAdapterKey> PhysicalNetAdapters => Nics;
    public List<string> Interfaces { get; } = [];
    public IReadOnlyList<string> ActiveInterfaceIds => Interfaces;
}

/// <summary>Answers every request with the same bytes, as a download server would.</summary>
public sealed class Serve(byte[] body) : HttpMessageHandler
{
    /// <summary>
    /// Returns 200 OK with the same body for any request, whatever its URL or method.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
}
