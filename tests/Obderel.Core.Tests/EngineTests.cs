/*
 * Exercises TweakEngine's apply, status, revert and preview cycle on a FakePc, mostly one kind of
 * action per test. The kinds are registry values, the DirectX preference string, services, power
 * plans, devices, DNS, displays, GPU driver settings, boot and TCP commands, game settings files,
 * cleanup, rollback on failure, the persisted journal and verified zip installs. RoundTrip is the
 * shared pattern: apply and expect On, change the PC through the drift callback and expect
 * Drifted, then revert and expect Off. Tests then check what revert left. Usually that is the
 * value seen before apply, but a display rate and a game-file value changed by drift stay as drift
 * left them.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Obderel.Core.Platform;
using Obderel.Core.Tweaks;

namespace Obderel.Core.Tests;

public sealed class EngineTests : IDisposable
{
    private readonly FakePc _pc = new();

    public void Dispose() => _pc.Dispose();

    /// <summary>Apply, see it on, change it behind Obderel's back, see it drifted, then revert.</summary>
    private async Task RoundTrip(TweakDefinition tweak, Action drift)
    {
        var applied = await _pc.Engine.ApplyAsync(tweak);
        Assert.True(applied.Success, applied.Error);
        Assert.Equal(TweakState.On, _pc.Engine.GetStatus(tweak).State);
        drift();
        Assert.Equal(TweakState.Drifted, _pc.Engine.GetStatus(tweak).State);
        var reverted = await _pc.Engine.RevertAsync(tweak);
        Assert.True(reverted.Success, reverted.Error);
        Assert.Equal(TweakState.Off, _pc.Engine.GetStatus(tweak).State);
    }

    [Fact]
    public async Task RegistryValuesComeBackOrGoAway()
    {
        // Three cases: an existing value that is changed, a missing value that is created, and an
        // existing value that is deleted. After revert each must be back as it was before apply,
        // and the created value must be gone again.
        var set = new RegPath(Hive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed");
        var absent = new RegPath(Hive.LocalMachine, @"SOFTWARE\X", "New");
        var deleted = new RegPath(Hive.CurrentUser, @"Software\Microsoft\GameBar", "AllowAutoGameMode");
        _pc.Registry.Set(set, RegValue.Str("1"));
        _pc.Registry.Set(deleted, RegValue.DWord(0));
        var tweak = FakePc.Tweak(1,
            new SetRegistryValue(set, RegValue.Str("0")),
            new SetRegistryValue(absent, RegValue.DWord(7)) { Restart = true },
            new DeleteRegistryValue(deleted));

        // Drift sets MouseSpeed to a third value, so status must report Drifted rather than On or
        // Off.
        await RoundTrip(tweak, () => _pc.Registry.Set(set, RegValue.Str("2")));

        Assert.Equal(RegValue.Str("1"), _pc.Registry.Get(set));
        Assert.Null(_pc.Registry.Get(absent));
        Assert.Equal(RegValue.DWord(0), _pc.Registry.Get(deleted));
        // The Restart flag given to the action shows up as NeedsRestart on the built action.
        Assert.True(_pc.Engine.BuildActions(tweak).Single(a => a is SetRegistryValue { Restart: true }).NeedsRestart);
    }

    [Fact]
    public async Task DirectXPairIsEditedAloneAndValuesOnUnpluggedAdaptersAreNotDrift()
    {
        var dx = new RegPath(Hive.CurrentUser, @"Software\Microsoft\DirectX\UserGpuPreferences", "DirectXUserGlobalSettings");
        // The value holds two semicolon-separated pairs. The tweak must change only
        // SwapEffectUpgradeEnable, keeping the other pair and the order.
        _pc.Registry.Set(dx, RegValue.Str("VRROptimizeEnable=0;SwapEffectUpgradeEnable=0;"));
        var tweak = FakePc.Tweak(1, new MergeDxGlobalSetting("Windowed", "SwapEffectUpgradeEnable", "1"));

        await _pc.Engine.ApplyAsync(tweak);
        Assert.Equal("VRROptimizeEnable=0;SwapEffectUpgradeEnable=1;", _pc.Registry.Get(dx)!.Text);
        // Drift removes the pair entirely, and revert writes it back as 0 while leaving
        // VRROptimizeEnable alone.
        await RoundTrip(tweak, () => _pc.Registry.Set(dx, RegValue.Str("VRROptimizeEnable=0;")));
        Assert.Equal("VRROptimizeEnable=0;SwapEffectUpgradeEnable=0;", _pc.Registry.Get(dx)!.Text);

        // TCPNoDelay is under interface {A}. Before {A} is listed in Hardware.Interfaces, deleting
        // the value does not count as drift. Once {A} is listed, the same missing value is
        // Drifted.
        var nic = new RegPath(Hive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{A}", "TCPNoDelay");
        var nagle = FakePc.Tweak(2, new SetRegistryValue(nic, RegValue.DWord(1)));
        await _pc.Engine.ApplyAsync(nagle);
        _pc.Registry.Delete(nic);
        Assert.Equal(TweakState.On, _pc.Engine.GetStatus(nagle).State);
        _pc.Hardware.Interfaces.Add("{A}");
        Assert.Equal(TweakState.Drifted, _pc.Engine.GetStatus(nagle).State);
    }

    [Fact]
    public async Task ServiceStartTypeAndRunningStateAreRestored()
    {
        var start = new RegPath(Hive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SysMain", "Start");
        // The service starts at Start 2 and running. After drift moves Start to 3, revert must
        // restore both the start value and the running state.
        _pc.Registry.Set(start, RegValue.DWord(2));
        _pc.Services.Installed.Add("SysMain");
        _pc.Services.Running.Add("SysMain");

        await RoundTrip(FakePc.Tweak(1, new SetServiceStart("SysMain", ServiceStart.Disabled)),
            () => _pc.Registry.Set(start, RegValue.DWord(3)));

        Assert.Equal(RegValue.DWord(2), _pc.Registry.Get(start));
        Assert.Contains("SysMain", _pc.Services.Running);
    }

    [Fact]
    public async Task PowerValuesFollowANewPowerPlanAndComeBack()
    {
        // The same power setting is 1 on both the Balanced and High performance schemes.
        _pc.Power.Ac[(PowerGuids.Balanced, FakePower.Sub, FakePower.Setting)] = 1;
        _pc.Power.Ac[(PowerGuids.HighPerformance, FakePower.Sub, FakePower.Setting)] = 1;
        var value = FakePc.Tweak(1, new SetPowerValue("USB", FakePower.Sub, FakePower.Setting, 0));
        // Creates a plan named Obderel, based on High performance, with no settings of its own.
        var plan = FakePc.Tweak(2, new CreatePowerPlan("Obderel", "", PowerGuids.HighPerformance, []));

        // Drift writes the value on Balanced, the scheme in use here, and revert brings it back to
        // 1.
        await RoundTrip(value, () => _pc.Power.Ac[(PowerGuids.Balanced, FakePower.Sub, FakePower.Setting)] = 5);
        Assert.Equal(1u, _pc.Power.Ac[(PowerGuids.Balanced, FakePower.Sub, FakePower.Setting)]);

        // value is applied again before plan, so creating the plan must carry value's 0 into it.
        await _pc.Engine.ApplyAsync(value);
        await RoundTrip(plan, () => _pc.Power.Active = PowerGuids.Balanced);
        // The plan was switched back by hand before the revert, so only the journal decides: the
        // value moved to the created plan and back to Balanced.
        Assert.Equal(0u, _pc.Power.Ac[(PowerGuids.Balanced, FakePower.Sub, FakePower.Setting)]);
        Assert.DoesNotContain(_pc.Power.Schemes, s => s.Name == "Obderel");

        // With value still applied, the new active scheme gets its 0 and value stays On. Reverting
        // the plan returns to Balanced, and value is still On there.
        await _pc.Engine.ApplyAsync(plan);
        var created = _pc.Power.Active;
        Assert.Equal(0u, _pc.Power.Ac[(created, FakePower.Sub, FakePower.Setting)]);
        Assert.Equal(TweakState.On, _pc.Engine.GetStatus(value).State);
        await _pc.Engine.RevertAsync(plan);
        Assert.Equal(PowerGuids.Balanced, _pc.Power.Active);
        Assert.Equal(TweakState.On, _pc.Engine.GetStatus(value).State);
    }

    [Fact]
    public async Task DevicesDnsAndDisplaysAreRestored()
    {
        // One device matched by its hardware id, one adapter without static DNS, and one display
        // running at 60 Hz with a 144 Hz mode.
        _pc.Devices.List.Add(new DeviceInfo(@"ACPI\PNP0103\0", "High precision event timer", [@"ACPI\PNP0103"], true));
        _pc.Dns.Adapters.Add(new AdapterDns("{A}", "Ethernet", []));
        var mode60 = new DisplayMode(1920, 1080, 60);
        _pc.Displays.Displays.Add(new DisplayInfo(@"\\.\DISPLAY1", "Display 1", mode60, mode60 with { RefreshHz = 144 }, true));

        await RoundTrip(FakePc.Tweak(1, new SetDevicesEnabled([new DeviceMatch("HPET", @"ACPI\PNP0103")], false)),
            () => _pc.Devices.SetEnabled(@"ACPI\PNP0103\0", true));
        await RoundTrip(FakePc.Tweak(2, new SetDnsServers("Quad9", ["9.9.9.9"])),
            () => _pc.Dns.SetServers("{A}", ["8.8.8.8"]));
        await RoundTrip(FakePc.Tweak(3, new SetDisplayRefreshRate(@"\\.\DISPLAY1", "Display 1", 1920, 1080, 32, 144)),
            () => _pc.Displays.SetMode(@"\\.\DISPLAY1", mode60 with { RefreshHz = 100 }));

        Assert.True(_pc.Devices.List[0].Enabled);
        // Revert puts the adapter back to no static servers, as it started, even though drift had
        // set one.
        Assert.Empty(_pc.Dns.Adapters[0].StaticServers);
        // The rate was changed by something else since, so the revert leaves it alone.
        Assert.Equal(100, _pc.Displays.Displays[0].Current.RefreshHz);
    }

    [Fact]
    public async Task DriverSettingsGoBackToDefaults()
    {
        // Global setting 1 starts at 5. The profile and app settings start unset, so revert must
        // remove them rather than write a value.
        _pc.Nvidia.SetGlobal(1, 5);
        var nvidia = FakePc.Tweak(1,
            new SetNvidiaGlobal("a", 1, 9), new SetNvidiaProfile("b", "Fortnite", 2, 9), new SetNvidiaAppSetting("c", "game.exe", 3, 9));
        var intel = FakePc.Tweak(2, new SetIntel3DFeature("d", 4, 4, 2));
        // Feature 4 starts at 1 and must return to 1 after drift set it to 0.
        _pc.Intel.Features[4] = 1;

        await RoundTrip(nvidia, () => _pc.Nvidia.SetProfile("Fortnite", 2, 1));
        await RoundTrip(intel, () => _pc.Intel.Features[4] = 0);

        Assert.Equal(5u, _pc.Nvidia.GetGlobal(1));
        Assert.Null(_pc.Nvidia.GetProfile("Fortnite", 2));
        Assert.Null(_pc.Nvidia.GetApp("game.exe", 3));
        Assert.Equal(1u, _pc.Intel.Features[4]);
    }

    [Fact]
    public async Task BootAndNetworkSettingsRunThroughTheSandboxCommands()
    {
        // Every one of these actions goes through FakePc commands. Drift rewrites the hop limit
        // with the action's own static Write helper.
        var tweak = FakePc.Tweak(1,
            new SetBcdValue("disabledynamictick", "yes"),
            new SetTcpGlobals("Disabled", "Disabled", "Disabled", 2, "CTCP", "Disabled"),
            new SetTcpAutoTuning("Restricted"),
            new SetTaskOffload(false),
            new SetDefaultHopLimit(64));

        await RoundTrip(tweak, () => SetDefaultHopLimit.Write(_pc.Context, 100));

        Assert.Contains(_pc.Engine.BuildActions(tweak), a => a.NeedsRestart);
        // Preview gives one Current string per action, in action order. The hop limit reads 128
        // before the tweak's 64 is applied.
        var preview = await _pc.Engine.PreviewAsync(tweak);
        Assert.Equal(["(not set)", "ECN disabled, timestamps allowed, non-SACK resiliency disabled, SYN retries 4, cubic, RSC enabled", "Normal", "On", "128"],
            preview.Select(p => p.Current));
    }

    [Fact]
    public async Task GameSettingsFilesAreEditedInPlaceAndUnlocked()
    {
        var ini = Path.Combine(_pc.Dir, "GameUserSettings.ini");
        var vcfg = Path.Combine(_pc.Dir, "videoconfig.txt");
        // An INI with a comment, CRLF endings and an extra key. The edit must keep all of these,
        // change one value in place and append the new key to its section.
        File.WriteAllText(ini, "; keep me\r\n[Video]\r\nbUseVSync=True\r\nOther=1\r\n");
        // A Valve key-values file with quoted, tab-separated pairs. The GameSetting name
        // mat_vsync_mode matches the key with the setting. prefix.
        File.WriteAllText(vcfg, "\"VideoConfig\"\n{\n\t\"setting.mat_vsync_mode\"\t\t\"1\"\n\t\"setting.fullscreen\"\t\t\"1\"\n}\n");
        var tweak = FakePc.Tweak(1,
            new EditIniFile("Game", ini, [new IniEdit("Video", "bUseVSync", "False"), new IniEdit("Video", "Added", "1")]) { Lock = true },
            new EditGameSettingsFile("Apex", vcfg, SettingsFormat.ValveKeyValues, [new GameSetting("mat_vsync_mode", "0")]));

        await _pc.Engine.ApplyAsync(tweak);
        Assert.Equal("; keep me\r\n[Video]\r\nbUseVSync=False\r\nOther=1\r\nAdded=1\r\n", File.ReadAllText(ini));
        // Lock leaves the INI read-only after apply, and revert clears that attribute again.
        Assert.True(new FileInfo(ini).IsReadOnly);
        Assert.Contains("\"setting.mat_vsync_mode\"\t\t\"0\"", File.ReadAllText(vcfg));

        // Drift changes only the key-values file. Revert restores the INI exactly but keeps the
        // drifted 2 in the other file.
        await RoundTrip(tweak, () => File.WriteAllText(vcfg, File.ReadAllText(vcfg).Replace("\"0\"", "\"2\"")));
        Assert.Equal("; keep me\r\n[Video]\r\nbUseVSync=True\r\nOther=1\r\n", File.ReadAllText(ini));
        Assert.False(new FileInfo(ini).IsReadOnly);
        Assert.Contains("\"setting.mat_vsync_mode\"\t\t\"2\"", File.ReadAllText(vcfg));
    }

    [Fact]
    public async Task CleanupDeletesOnlyOldFilesAndOneShotAndToggleTweaksAreJournaled()
    {
        // old.tmp is 2048 bytes and two days old, while new.tmp is fresh. With MinAgeHours 24 only
        // old.tmp qualifies, so the preview reads 2 KB and only new.tmp remains.
        var junk = Directory.CreateDirectory(Path.Combine(_pc.Dir, "junk")).FullName;
        File.WriteAllText(Path.Combine(junk, "old.tmp"), new string('x', 2048));
        File.SetLastWriteTimeUtc(Path.Combine(junk, "old.tmp"), DateTime.UtcNow.AddDays(-2));
        File.WriteAllText(Path.Combine(junk, "new.tmp"), "x");
        var clean = FakePc.Tweak(2, TweakKind.OneShot, new CleanFiles("Junk", [junk], MinAgeHours: 24));

        Assert.Equal("2 KB", (await _pc.Engine.PreviewAsync(clean)).Single().Current);
        Assert.True((await _pc.Engine.ApplyAsync(clean)).Success);
        Assert.Equal(["new.tmp"], Directory.GetFiles(junk).Select(Path.GetFileName));
        // A one-shot tweak still gets a journal entry after a successful apply.
        Assert.NotNull(_pc.Journal.Get(2));

        var toggle = FakePc.Tweak(3, new SetRegistryValue(new RegPath(Hive.CurrentUser, "K", "V"), RegValue.DWord(1)));
        Assert.True((await _pc.Engine.ApplyAsync(toggle)).Success);
        Assert.Equal(TweakState.On, _pc.Engine.GetStatus(toggle).State);
        // A tweak with no actions fails to apply and stays Off.
        var empty = FakePc.Tweak(4);
        Assert.False((await _pc.Engine.ApplyAsync(empty)).Success);
        Assert.Equal(TweakState.Off, _pc.Engine.GetStatus(empty).State);
    }

    [Fact]
    public async Task AFailingStepRollsBackTheStepsBeforeIt()
    {
        var path = new RegPath(Hive.CurrentUser, "K", "V");
        _pc.Registry.Set(path, RegValue.DWord(1));
        // Step one changes V from 1 to 2. Step two targets a display that is not connected and
        // fails, so the engine must undo step one and record no journal entry.
        var tweak = FakePc.Tweak(1,
            new SetRegistryValue(path, RegValue.DWord(2)),
            new SetDisplayRefreshRate(@"\\.\DISPLAY9", "Gone", 1, 1, 32, 60));

        var result = await _pc.Engine.ApplyAsync(tweak);

        Assert.False(result.Success);
        Assert.Contains("Gone is no longer connected", result.Error);
        Assert.Equal(RegValue.DWord(1), _pc.Registry.Get(path));
        Assert.Null(_pc.Journal.Get(1));
    }

    [Fact]
    public async Task ReapplyingRestoresTheOriginalsFirstAndTheJournalOutlivesARestart()
    {
        var path = new RegPath(Hive.CurrentUser, "K", "V");
        _pc.Registry.Set(path, RegValue.DWord(1));
        var options = new Dictionary<string, string> { ["v"] = "2" };
        // Build reads option v, so the written value depends on the options passed to ApplyAsync.
        var tweak = new TweakDefinition
        {
            Id = 5, Title = "", Summary = "", Category = TweakCategory.Fps, Cost = 1,
            Build = c => [new SetRegistryValue(path, RegValue.DWord(uint.Parse(c.Options["v"])))],
        };

        await _pc.Engine.ApplyAsync(tweak, options);
        // The second apply with v=3 first restores the original, so the journal keeps 1 as the
        // value to return to rather than 2.
        await _pc.Engine.ApplyAsync(tweak, new Dictionary<string, string> { ["v"] = "3" });
        // Relaunch rebuilds the engine from the journal file, so the chosen options and the
        // originals must survive it.
        _pc.Relaunch();

        Assert.Equal("3", _pc.Engine.GetStatus(tweak).Options["v"]);
        await _pc.Engine.RevertAsync(tweak);
        Assert.Equal(RegValue.DWord(1), _pc.Registry.Get(path));

        // An unreadable journal leaves the engine with an empty journal and keeps the bad content
        // as one journal.json.corrupt-* file.
        File.WriteAllText(_pc.JournalPath, "{ not json");
        _pc.Relaunch();
        Assert.Empty(_pc.Journal.All);
        Assert.Single(Directory.GetFiles(_pc.Dir, "journal.json.corrupt-*"));
    }

    [Fact]
    public async Task ZipPackagesInstallOnlyWhenVerifiedAndRevertToTheBackup()
    {
        var game = Directory.CreateDirectory(Path.Combine(_pc.Dir, "game")).FullName;
        // a.txt under game/pack holds "old" before any install.
        var a = Path.Combine(Directory.CreateDirectory(Path.Combine(game, "pack")).FullName, "a.txt");
        File.WriteAllText(a, "old");
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            // Two entries lie under pack/. The other/ entry is outside the pack/ prefix, and the
            // pack/../../ entry would resolve outside the target. Neither of those two may be
            // written.
            foreach (var (name, text) in new[] { ("pack/a.txt", "new"), ("pack/b.txt", "b"), ("other/c.txt", "c"), ("pack/../../evil.txt", "e") })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        }
        var bytes = zip.ToArray();
        var engine = new TweakEngine(_pc.Context, _pc.Journal, () => [], new HttpClient(new Serve(bytes)));
        // good carries the SHA-256 of the exact package bytes. bad carries a different digest, so
        // its install fails the integrity check.
        var good = FakePc.Tweak(1, new InstallZipFiles("Pack", "https://files.example/pack.zip", Convert.ToHexString(SHA256.HashData(bytes)), "pack/", game));
        var bad = FakePc.Tweak(2, new InstallZipFiles("Pack", "https://files.example/pack.zip", new string('0', 64), "pack/", game));

        Assert.Contains("integrity check", (await engine.ApplyAsync(bad)).Error);
        // A folder where the package has b.txt stops the extraction after a.txt was overwritten.
        var blocked = Directory.CreateDirectory(Path.Combine(game, "pack", "b.txt"));
        // The install fails at b.txt, and a.txt, already overwritten by then, must be back to
        // "old".
        Assert.False((await engine.ApplyAsync(good)).Success);
        Assert.Equal("old", File.ReadAllText(a));
        blocked.Delete();
        // With the folder gone the install succeeds, and a.txt holds the package's content.
        Assert.True((await engine.ApplyAsync(good)).Success);
        Assert.Equal("new", File.ReadAllText(a));
        Assert.False(File.Exists(Path.Combine(_pc.Dir, "evil.txt")));
        Assert.False(File.Exists(Path.Combine(game, "other", "c.txt")));

        // Revert restores a.txt from its backup and removes b.txt, which did not exist before the
        // install.
        await engine.RevertAsync(good);
        Assert.Equal("old", File.ReadAllText(a));
        Assert.False(File.Exists(Path.Combine(game, "pack", "b.txt")));
    }
}
