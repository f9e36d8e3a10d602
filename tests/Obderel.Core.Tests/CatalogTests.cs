/*
 * Checks the tweak catalogue against a FakePc. Each test fills in hardware, display, game and file
 * state, then asks the engine what actions each entry builds and what CompatibilityCheck
 * concludes. LOCALAPPDATA points into the FakePc folder for each test instance, so a file written
 * under %LOCALAPPDATA% lands there. Dispose puts the variable back. Verdicts maps every catalogue
 * id to its support level so tests can assert by id. The last tests pin option handling, the
 * power-plan choice by CPU name and the premium bitmask rules.
 */
using Obderel.Core.Platform;
using Obderel.Core.Tweaks;
using static Obderel.Core.Tweaks.SupportLevel;

namespace Obderel.Core.Tests;

public sealed class CatalogTests : IDisposable
{
    private readonly FakePc _pc = new();
    /// <summary>
    /// Saved before the constructor overwrites it. It is null when the variable was unset, and
    /// SetEnvironmentVariable with null then removes the variable again in Dispose.
    /// </summary>
    private readonly string? _localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");

    /// <summary>
    /// Set for the whole test so Environment.ExpandEnvironmentVariables resolves into _pc.Dir.
    /// </summary>
    public CatalogTests() => Environment.SetEnvironmentVariable("LOCALAPPDATA", _pc.Dir + "/");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _localAppData);
        _pc.Dispose();
    }

    /// <summary>
    /// ToDictionary throws on a duplicate key, so this also fails if two catalogue entries share an
    /// id.
    /// </summary>
    private Dictionary<int, SupportLevel> Verdicts() =>
        Catalog.All.ToDictionary(t => t.Id, t => CompatibilityCheck.Evaluate(t, _pc.Engine).Level);

    [Fact]
    public void EveryEntryBuildsOnAPcThatHasWhatItNeeds()
    {
        // Three GPUs of different vendors, one of them with no registry key. Together with an
        // interface, a NIC, a display and a game install, this gives every entry what it looks
        // for.
        _pc.Hardware.GpuList.AddRange([
            new GpuInfo("NVIDIA GeForce RTX 4070", GpuVendor.Nvidia, @"PCI\VEN_10DE&DEV_2786\1", @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000"),
            new GpuInfo("AMD Radeon RX 7800 XT", GpuVendor.Amd, @"PCI\VEN_1002&DEV_747E\1", @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0001"),
            new GpuInfo("Intel(R) UHD Graphics 770", GpuVendor.Intel, @"PCI\VEN_8086&DEV_4680\1", null)]);
        _pc.Hardware.Interfaces.Add("{A}");
        _pc.Hardware.Nics.Add(new NetAdapterKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\0001", "Ethernet"));
        var mode = new DisplayMode(2560, 1440, 60);
        // The display's second mode is 165 Hz, and entry 11 must build a refresh-rate action for
        // exactly that rate.
        _pc.Displays.Displays.Add(new DisplayInfo(@"\\.\DISPLAY1", "Display 1", mode, mode with { RefreshHz = 165 }, true));
        _pc.Games.Add(@"C:\Games\Fortnite\FortniteClient-Win64-Shipping.exe");
        // The settings file must exist for the entry that edits it. Its content is a single empty
        // section.
        File.WriteAllText(Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini"), "[x]\n");

        // Advisor entries are skipped. Every other entry must build at least one action, and the
        // tweak's title is the failure message.
        foreach (var tweak in Catalog.All.Where(t => t.Kind != TweakKind.Advisor))
            Assert.True(_pc.Engine.BuildActions(tweak).Count > 0, tweak.Title);
        var verdicts = Verdicts();
        // Entry 21 stays Unknown even on this fully equipped PC, and every other entry must be
        // Supported.
        Assert.Equal(Unknown, verdicts[21]);
        Assert.All(verdicts.Where(v => v.Key != 21), v => Assert.True(v.Value == Supported, $"{v.Key}: {v.Value}"));
        Assert.Equal(165, _pc.Engine.BuildActions(Catalog.All.Single(t => t.Id == 11)).OfType<SetDisplayRefreshRate>().Single().RefreshHz);
    }

    [Fact]
    public void EntriesThatNeedMissingHardwareBuildNothingAndSaySo()
    {
        // A laptop whose current and second modes are both 1920x1080 at 144 Hz, with a further
        // 1280x720 mode at 240 Hz.
        _pc.Hardware.IsLaptop = true;
        var mode = new DisplayMode(1920, 1080, 144);
        _pc.Displays.Displays.Add(new DisplayInfo(@"\\.\DISPLAY1", "Display 1", mode, mode, true, mode with { Width = 1280, Height = 720, RefreshHz = 240 }));

        var verdicts = Verdicts();

        // Each of these ids builds no actions here and is reported Unsupported. The other verdicts
        // pin the finer levels.
        foreach (var id in new[] { 9, 18, 19, 23, 24, 25, 26, 28, 33 })
        {
            Assert.Empty(_pc.Engine.BuildActions(Catalog.All.Single(t => t.Id == id)));
            Assert.Equal(Unsupported, verdicts[id]);
        }
        Assert.Equal(NeedsSetup, verdicts[3]);
        Assert.Equal(AlreadyOptimal, verdicts[4]);
        Assert.Equal(AlreadyOptimal, verdicts[11]);
        Assert.Equal(Partial, verdicts[22]);
        Assert.Equal(Supported, verdicts[12]);

        // With no display at all, entry 11 cannot be judged and becomes Unknown rather than
        // Unsupported.
        _pc.Displays.Displays.Clear();
        Assert.Equal(Unknown, CompatibilityCheck.Evaluate(Catalog.All.Single(t => t.Id == 11), _pc.Engine).Level);
    }

    [Fact]
    public void OptionsDecideWhatIsBuilt()
    {
        // Turns the option pairs into the dictionary BuildActions takes and wraps the result in
        // the Tweak record. A duplicate key would throw.
        Tweak Build(int id, params (string Key, string Value)[] options) =>
            new(_pc.Engine.BuildActions(Catalog.All.Single(t => t.Id == id), options.ToDictionary(o => o.Key, o => o.Value)));

        // Entry 2's level option scales the work: the default builds one action, "strong" builds
        // three in a fixed order, and "max" builds nine.
        Assert.Single(Build(2).Actions);
        Assert.Equal([typeof(CleanFiles), typeof(EmptyRecycleBin), typeof(RunCommand)], Build(2, ("level", "strong")).Actions.Select(a => a.GetType()));
        Assert.Equal(9, Build(2, ("level", "max")).Actions.Count);

        // The chosen-provider option alone decides the DNS servers, here that provider's two
        // addresses.
        var dns = Assert.IsType<SetDnsServers>(Build(21, (DnsBenchmark.ChosenProviderKey, "Quad9")).Actions.Single());
        Assert.Equal(["9.9.9.9", "149.112.112.112"], dns.Servers);

        // The memory-integrity entry is found by its option rather than by id. With no option it
        // builds one action that needs a restart; with the option set to "on" it builds none.
        var memoryIntegrity = Catalog.All.Single(t => t.Options.Contains(Catalog.MemoryIntegrity));
        Assert.Equal(TweakRisk.Caution, memoryIntegrity.Risk);
        Assert.True(Build(memoryIntegrity.Id).Actions.Single().NeedsRestart);
        Assert.Empty(Build(memoryIntegrity.Id, (Catalog.MemoryIntegrity.Key, "on")).Actions);

        // The hop-limit option lands in the third action of entry 15.
        Assert.Equal(128, Assert.IsType<SetDefaultHopLimit>(Build(15, ("hop-limit", "128")).Actions[2]).Value);
    }

    [Fact]
    public void PowerPlanLeavesDualCcdX3dProcessorsOnBalanced()
    {
        // The 16-core name counts as dual-CCD and the 8-core name does not.
        Assert.True(Catalog.IsDualCcdX3d("AMD Ryzen 9 7950X3D 16-Core Processor"));
        Assert.False(Catalog.IsDualCcdX3d("AMD Ryzen 7 9800X3D 8-Core Processor"));

        // Changes the CPU name on the shared FakePc, then builds entry 27. The cast and Single
        // fail unless it builds exactly one CreatePowerPlan.
        CreatePowerPlan Plan(string cpu)
        {
            _pc.Hardware.CpuName = cpu;
            return (CreatePowerPlan)_pc.Engine.BuildActions(Catalog.All.Single(t => t.Id == 27)).Single();
        }

        // A dual-CCD part keeps Balanced as the base with no settings. A single-CCD X3D gets one
        // setting, and the non-X3D name gets two.
        Assert.Equal(PowerGuids.Balanced, Plan("AMD Ryzen 9 9950X3D").BaseScheme);
        Assert.Empty(Plan("AMD Ryzen 9 9950X3D").Settings);
        Assert.Single(Plan("AMD Ryzen 7 7800X3D").Settings);
        Assert.Equal(2, Plan("Intel(R) Core(TM) i5-12400F").Settings.Length);
    }

    [Fact]
    public void PremiumIsTheBitOrEveryPricedTweak()
    {
        // Sets bit t.Id for every non-free entry. For example, if only ids 3 and 5 were priced,
        // the mask would be 8 | 32 = 40.
        var priced = Catalog.All.Where(t => !Plan.IsFree(t.Id)).Aggregate(0L, (mask, t) => mask | 1L << t.Id);

        // PremiumBit alone counts as premium, and so does the full priced mask. Clearing bit 22
        // alone drops premium, so entry 22 is one of the priced ones.
        Assert.True(Plan.IsPremium(1L << Plan.PremiumBit, Catalog.All));
        Assert.True(Plan.IsPremium(priced, Catalog.All));
        Assert.False(Plan.IsPremium(priced & ~(1L << 22), Catalog.All));
        // Every id stays below PremiumBit so a tweak bit never collides with it, and each entry is
        // either free or has a positive Cost.
        Assert.All(Catalog.All, t => Assert.True(t.Id < Plan.PremiumBit && (Plan.IsFree(t.Id) || t.Cost > 0)));
        Assert.All(Plan.FreeIds, id => Assert.Contains(Catalog.All, t => t.Id == id));
        // Entry 2 counts as included even with an empty mask.
        Assert.True(Plan.IsIncluded(Catalog.All.Single(t => t.Id == 2), 0, false));
        // Entry 11 is the only entry with a positive ConfirmSeconds.
        Assert.Equal([11], Catalog.All.Where(t => t.ConfirmSeconds > 0).Select(t => t.Id));
    }

    /// <summary>
    /// Lets the Build helper return the action list as one value.
    /// </summary>
    private sealed record Tweak(IReadOnlyList<TweakAction> Actions);
}
