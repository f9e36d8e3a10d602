using Obderel.Core.Tweaks;

namespace Obderel.Core.Platform
{
    // SANDBOX MODE: overlay wrappers over the registry, power, devices, DNS, NVIDIA and Intel
    // drivers. Reads go through to the real machine so dropdowns show what the PC actually has;
    // writes accumulate in memory so the Settings screens update without anything being applied;
    // commands and service control answer without touching the system. Nothing leaves the process.
    public static class SandboxSystem
    {
        public static SystemContext Create(string dataDirectory)
        {
            OverlayRegistry registry = new OverlayRegistry(new WindowsRegistry());
            // Hardware info reads through the overlay registry, so the registry has to exist first.
            HardwareInfo hardware = new HardwareInfo(registry);
            IPowerManager powerInner;
            try
            {
                powerInner = new OverlayPower(new PowerManager());
            }
            catch
            {
                // No usable power manager: read through nothing, keep writes in memory.
                powerInner = new OverlayPower(null);
            }
            return new SystemContext
            {
                Registry = registry,
                Commands = new SandboxCommands(),
                Services = new SandboxServices(),
                Power = powerInner,
                Devices = new OverlayDevices(new WmiDeviceManager(new SandboxCommands())),
                Dns = new OverlayDns(new WmiDnsManager()),
                Nvidia = new OverlayNvidia(new NvidiaDriver()),
                Intel = new OverlayIntel(new IntelDriver()),
                Hardware = hardware,
                BackupDirectory = Path.Combine(dataDirectory, "demo-backups"),
                Files = new OverlayFiles(),
                Display = new OverlayDisplayManager(new WindowsDisplayManager()),
            };
        }

        private sealed class OverlayFiles : IFileStore
        {
            private readonly Dictionary<string, string> _writes = new(StringComparer.OrdinalIgnoreCase);
            public bool IsSimulated => true;

            public string ReadText(string path)
                => _writes.TryGetValue(path, out string? content) ? content : File.ReadAllText(path);

            public void WriteText(string path, string content) => _writes[path] = content;
            public void SetReadOnly(string path, bool readOnly) { }
        }

        // Reads fall through to the real registry unless the app wrote that value this session, in
        // which case the overlay answers. New keys are tracked so KeyExists sees creation; Delete
        // records a null so the value reads back as absent.
        private sealed class OverlayRegistry : IRegistry
        {
            private readonly IRegistry _inner;
            private readonly Dictionary<string, RegValue?> _writes;
            private readonly HashSet<string> _keys;

            public OverlayRegistry(IRegistry inner)
            {
                _inner = inner;
                _writes = new(StringComparer.OrdinalIgnoreCase);
                _keys = new(StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// The doubled backslash before the value name keeps a key path and a value name with
            /// the same text from sharing one entry.
            /// </summary>
            private static string Id(RegPath p) => $"{p.Hive}\\{p.Key}\\\\{p.Name}";

            public RegValue? Get(RegPath path)
            {
                // A recorded null is a hit, so a deleted value reads as absent instead of falling
                // through to the real registry.
                if (_writes.TryGetValue(Id(path), out RegValue? written)) return written;
                // Read failures on the real registry read as absent, so a missing or denied key
                // never breaks a settings screen.
                try { return _inner.Get(path); } catch { return null; }
            }

            public void Set(RegPath path, RegValue value)
            {
                _writes[Id(path)] = value;
                // Only the key is tracked here; Delete leaves it tracked, so KeyExists stays true
                // for the rest of the session.
                _keys.Add($"{path.Hive}\\{path.Key}");
            }

            public void Delete(RegPath path) => _writes[Id(path)] = null;
            public bool KeyExists(Hive hive, string key) => _keys.Contains($"{hive}\\{key}") || _inner.KeyExists(hive, key);
            /// <summary>
            /// Subkeys come only from the real registry; keys created this session do not appear
            /// here.
            /// </summary>
            public IReadOnlyList<string> SubKeys(Hive hive, string key) => _inner.SubKeys(hive, key);
        }

        // Everything the app shells to. TCP global settings go through the simulator, the auto-tuning
        // level is kept in memory, bcdedit works on an in-memory store, and anything else answers
        // success without running.
        private sealed class SandboxCommands : ICommandRunner
        {
            private readonly Dictionary<string, string> _bcd = new(StringComparer.OrdinalIgnoreCase);
            private string _autoTuning = "Normal";
            private readonly TcpGlobalsSimulator _tcpGlobals = new TcpGlobalsSimulator();

            public CommandResult Run(string fileName, string arguments, TimeSpan? timeout = null)
            {
                // Every command pays this delay, including ones answered from memory.
                Thread.Sleep(60); // echo the process round-trip so the UI's stop overlay is visible
                CommandResult? tcpGlobal = _tcpGlobals.TryRun(arguments);
                if (tcpGlobal is not null)
                    return tcpGlobal;                                        // `netsh interface tcp show global`
                if (arguments.StartsWith("interface tcp set global autotuninglevel=", StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the prefix is stored verbatim, so
                    // "autotuninglevel=disabled" makes the later query return "disabled".
                    _autoTuning = arguments["interface tcp set global autotuninglevel=".Length..];
                    return new CommandResult(0, "");                         // accept the write so UI state sticks
                }
                // This exact string must match byte for byte; any change to the query text makes
                // it fall to the generic success below.
                if (arguments == "-NoProfile -NonInteractive -Command \"(Get-NetTCPSetting -SettingName Internet).AutoTuningLevelLocal\"")
                    return new CommandResult(0, _autoTuning);

                if (!fileName.Equals("bcdedit.exe", StringComparison.OrdinalIgnoreCase))
                    return new CommandResult(0, "");
                string[] parts = arguments.Split(' ');
                // Expects "/set <id> <name> <value>"; a /set with fewer than four parts throws
                // IndexOutOfRangeException.
                switch (parts[0])
                {
                    case "/enum":
                        // Each stored pair comes back as "name value" on its own line, in the
                        // dictionary's enumeration order.
                        return new CommandResult(0, string.Concat(_bcd.Select(kv => kv.Key + " " + kv.Value + "\n")));
                    case "/set":
                        _bcd[parts[2]] = parts[3]; // a later /enum reads the write back
                        return new CommandResult(0, "");
                    default:
                        // Any other verb removes the element named by the third part; with fewer
                        // parts it removes the empty key, which is a no-op.
                        _bcd.Remove(parts.Length > 2 ? parts[2] : "");
                        return new CommandResult(0, "");
                }
            }
        }

        // SandboxServices — a stop/start overlay over the real ServiceController, so stopped
        // services read as not running without Windows ever changing state.
        private sealed class SandboxServices : IServiceControl
        {
            private readonly HashSet<string> _stopped = new(StringComparer.OrdinalIgnoreCase);
            private readonly WindowsServiceControl _real = new WindowsServiceControl();

            public bool Exists(string name) => _real.Exists(name);
            /// <summary>
            /// A service stopped here reads as not running even if Windows still runs it; Start
            /// only clears that mark.
            /// </summary>
            public bool IsRunning(string name) => !_stopped.Contains(name) && _real.IsRunning(name);
            public void Stop(string name) => _stopped.Add(name);
            public void Start(string name) => _stopped.Remove(name);
        }

        // Writes stay in memory; reads take the session's writes first, then the inner manager's
        // stored value, and null when there is none. The active scheme is overlaid too. Duplicates
        // get new guids and read the High Performance scheme's values until written.
        private sealed class OverlayPower : IPowerManager
        {
            private readonly IPowerManager? _inner;
            private readonly Dictionary<(Guid scheme, Guid sub, Guid setting, bool ac), uint> _writes;
            private readonly Dictionary<Guid, string> _created;
            private readonly HashSet<Guid> _deleted;
            private Guid? _active;

            public OverlayPower(IPowerManager? inner)
            {
                _inner = inner;
                _writes = new();
                _created = new();
                _deleted = new();
            }

            /// <summary>
            /// Falls back to Balanced when neither the session nor a real power manager supplies a
            /// scheme.
            /// </summary>
            public Guid GetActiveScheme() => _active ?? _inner?.GetActiveScheme() ?? PowerGuids.Balanced;

            public void SetActiveScheme(Guid scheme) => _active = scheme;

            /// <summary>
            /// Without a real manager, only Balanced plus this session's duplicates are listed.
            /// </summary>
            public IReadOnlyList<PowerScheme> ListSchemes()
                => (_inner?.ListSchemes() ?? [new PowerScheme(PowerGuids.Balanced, "Balanced")])
                    .Concat(_created.Select(kv => new PowerScheme(kv.Key, kv.Value)))
                    .Where(p => !_deleted.Contains(p.Id))
                    .ToList();

            private uint? Read(Guid scheme, Guid sub, Guid setting, bool ac)
            {
                // Session writes win even for duplicated schemes, so a value written to a copy
                // reads back as written.
                if (_writes.TryGetValue((scheme, sub, setting, ac), out uint written)) return written;
                // A duplicate exists only in memory, so its unwritten values come from High
                // Performance, not from the source scheme passed to Duplicate.
                if (_created.ContainsKey(scheme)) scheme = PowerGuids.HighPerformance; // duplicate stores no values
                // With no inner manager this yields null; inner read failures also read as null.
                try { return ac ? _inner?.ReadAc(scheme, sub, setting) : _inner?.ReadDc(scheme, sub, setting); }
                catch { return null; }
            }

            public uint? ReadAc(Guid scheme, Guid subgroup, Guid setting) => Read(scheme, subgroup, setting, ac: true);
            public uint? ReadDc(Guid scheme, Guid subgroup, Guid setting) => Read(scheme, subgroup, setting, ac: false);
            public void WriteAc(Guid scheme, Guid subgroup, Guid setting, uint value) => _writes[(scheme, subgroup, setting, true)] = value;
            public void WriteDc(Guid scheme, Guid subgroup, Guid setting, uint value) => _writes[(scheme, subgroup, setting, false)] = value;

            public Guid Duplicate(Guid source, string name, string description)
            {
                Guid id = Guid.NewGuid();
                _created[id] = name;
                return id;
            }

            /// <summary>
            /// Deleting a real scheme only hides it from ListSchemes; reads and writes for its guid
            /// keep working.
            /// </summary>
            public void Delete(Guid scheme) { _created.Remove(scheme); _deleted.Add(scheme); }
        }

        // Reads hit the inner manager once and every later Enumerate applies the session's
        // enable/disable flips over the cached list.
        private sealed class OverlayDevices : IDeviceManager
        {
            private readonly IDeviceManager _inner;
            private readonly Dictionary<string, bool> _states;
            private IReadOnlyList<DeviceInfo>? _cache;

            public OverlayDevices(IDeviceManager inner)
            {
                _inner = inner;
                _states = new(StringComparer.OrdinalIgnoreCase);
            }

            public IReadOnlyList<DeviceInfo> Enumerate()
            {
                // The device list is captured on the first call, so hardware added or removed
                // later in the session is not seen.
                _cache ??= _inner.Enumerate();
                // Only devices with a recorded flip get a copy with Enabled replaced; the rest
                // pass through unchanged.
                return _cache.Select(d => _states.TryGetValue(d.InstanceId, out bool enabled) ? d with { Enabled = enabled } : d).ToList();
            }

            public void SetEnabled(string instanceId, bool enabled) => _states[instanceId] = enabled;
        }

        // Same fall-through shape as OverlayDevices over the adapters' DNS servers, keyed by the
        // adapter's SettingId.
        private sealed class OverlayDns : IDnsManager
        {
            private readonly IDnsManager _inner;
            private readonly Dictionary<string, string[]> _servers;

            public OverlayDns(IDnsManager inner)
            {
                _inner = inner;
                _servers = new(StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Unlike OverlayDevices, every call re-queries the real adapters; only static servers
            /// are overlaid.
            /// </summary>
            public IReadOnlyList<AdapterDns> GetAdapters()
                => _inner.GetAdapters()
                    .Select(a => _servers.TryGetValue(a.SettingId, out string[]? servers) ? a with { StaticServers = servers } : a)
                    .ToList();

            public void SetServers(string settingId, string[]? servers)
                => _servers[settingId] = servers ?? [];
        }

        // Restoring a default records null, so the setting reads back as unset for the rest of the
        // session. SetApp always reports success.
        private sealed class OverlayNvidia : INvidiaDriver
        {
            private readonly INvidiaDriver _inner;
            private readonly Dictionary<uint, uint?> _writes;
            private readonly Dictionary<(string profile, uint setting), uint?> _profileWrites;
            private readonly Dictionary<(string exe, uint setting), uint?> _appWrites;

            public OverlayNvidia(INvidiaDriver inner)
            {
                _inner = inner;
                _writes = new();
                _profileWrites = new();
                _appWrites = new();
            }

            public bool IsAvailable => _inner.IsAvailable;
            /// <summary>
            /// A stored null is returned as-is, so a restored default never falls back to the
            /// driver's real value.
            /// </summary>
            public uint? GetGlobal(uint settingId) => _writes.TryGetValue(settingId, out uint? written) ? written : _inner.GetGlobal(settingId);
            public void SetGlobal(uint settingId, uint value) => _writes[settingId] = value;
            public void RestoreGlobalDefault(uint settingId) => _writes[settingId] = null;

            public uint? GetProfile(string profile, uint settingId)
                => _profileWrites.TryGetValue((profile, settingId), out uint? written) ? written : _inner.GetProfile(profile, settingId);
            public void SetProfile(string profile, uint settingId, uint value) => _profileWrites[(profile, settingId)] = value;
            public void RestoreProfileDefault(string profile, uint settingId) => _profileWrites[(profile, settingId)] = null;

            public uint? GetApp(string exe, uint settingId)
                => _appWrites.TryGetValue((exe, settingId), out uint? written) ? written : _inner.GetApp(exe, settingId);
            public bool SetApp(string exe, uint settingId, uint value) { _appWrites[(exe, settingId)] = value; return true; }
            public void RestoreAppDefault(string exe, uint settingId) => _appWrites[(exe, settingId)] = null;
        }

        // Reads overlay the inner driver with the session's writes; SetFeature always reports
        // success.
        private sealed class OverlayIntel : IIntelDriver
        {
            private readonly IIntelDriver _inner;
            private readonly Dictionary<(uint feature, uint valueType), uint> _writes;

            public OverlayIntel(IIntelDriver inner)
            {
                _inner = inner;
                _writes = new();
            }

            public bool IsAvailable => _inner.IsAvailable;
            /// <summary>
            /// Unlike OverlayNvidia there is no restore path, so a written feature keeps its value
            /// for the session.
            /// </summary>
            public uint? GetFeature(uint feature, uint valueType)
                => _writes.TryGetValue((feature, valueType), out uint written) ? written : _inner.GetFeature(feature, valueType);
            public bool SetFeature(uint feature, uint valueType, uint value) { _writes[(feature, valueType)] = value; return true; }
        }

        // Mode switches stay in memory; List shows the real displays with the session's modes as
        // their current ones.
        private sealed class OverlayDisplayManager : IDisplayManager
        {
            private readonly IDisplayManager _inner;
            private readonly Dictionary<string, DisplayMode> _modes;

            public OverlayDisplayManager(IDisplayManager inner)
            {
                _inner = inner;
                _modes = new(StringComparer.OrdinalIgnoreCase);
            }

            public IReadOnlyList<DisplayInfo> List()
                => _inner.List()
                    .Select(d => _modes.TryGetValue(d.DeviceName, out DisplayMode? mode) ? d with { Current = mode } : d)
                    .ToList();

            public void SetMode(string deviceName, DisplayMode mode) => _modes[deviceName] = mode;
        }
    }
}
