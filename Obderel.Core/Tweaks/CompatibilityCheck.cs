/*
 * Judges one tweak against this machine without changing anything, returning a support level and
 * the user-worded requirements behind it. A switch on the tweak id adds hardware, display or
 * network checks, and some ids return straight from there with a fixed level. Otherwise the engine
 * builds the actions it would take with the given options, and each settings file or game folder
 * those actions target is checked for presence. The final level comes from whether every
 * requirement is met and how many planned actions can be reached.
 */
using System.IO;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Everything a tweak needs on <em>this</em> machine, gathered without changing anything, so the UI can explain before the user
/// commits.
/// </summary>
public static class CompatibilityCheck
{
    /// <summary>
    /// <paramref name="options"/> is the choices the user is about to apply with.
    /// </summary>
    public static Compatibility Evaluate(TweakDefinition tweak, TweakEngine engine,
        IReadOnlyDictionary<string, string>? options = null)
    {
        // Every detail here is read from the hardware snapshot the engine already holds, so the
        // check stays side-effect free.
        IHardwareInfo hardware = engine.System.Hardware;
        List<Requirement> requirements = [];
        bool alreadyOptimal = false;

        switch (tweak.Id)
        {
            case 4:
                var gpu = hardware.Gpus.FirstOrDefault(g => g.Vendor is GpuVendor.Nvidia or GpuVendor.Amd);
                requirements.Add(new Requirement("NVIDIA or AMD graphics", true,
                    gpu?.Name ?? "Not detected. Only hardware-accelerated GPU scheduling will be set."));
                // The requirement is marked met even with no GPU, so a PC without NVIDIA or AMD
                // ends as AlreadyOptimal if nothing else fails, and its badge text is this
                // requirement's "Not detected" detail.
                alreadyOptimal = gpu is null;
                break;

            case 9:
                var discrete = hardware.Gpus.FirstOrDefault(g => g.Vendor is GpuVendor.Nvidia or GpuVendor.Amd);
                requirements.Add(new Requirement("Dedicated NVIDIA or AMD GPU", discrete is not null,
                    discrete?.Name ?? "No dedicated GPU detected"));
                break;

            // NVIDIA only.
            case 26:
                // Only an NVIDIA entry that also has a ClassKey counts here.
                var nvidia = hardware.Gpus.FirstOrDefault(g => g is not null && g.Vendor == GpuVendor.Nvidia && g.ClassKey is not null);
                requirements.Add(new Requirement("NVIDIA GPU", nvidia is not null,
                    nvidia?.Name ?? "No NVIDIA GPU detected"));
                break;

            // Refresh rate: already optimal when every display runs its fastest mode.
            case 11:
                var displays = engine.System.Display.List();
                if (displays.Count == 0)
                    return new Compatibility(SupportLevel.Unknown,
                        [new Requirement("Display", false, "Couldn't read your displays")]);
                foreach (var display in displays) requirements.Add(new Requirement(display.Label, true, RefreshPlan.Of(display).Detail));
                // Example: a display whose fastest mode is 144 Hz and that runs at 144 Hz counts
                // as optimal, but at 60 Hz it does not. AlreadyOptimal also needs the tweak to be
                // Off, and the summary requirement is put first because Compatibility.Summary
                // shows the first requirement's detail.
                if (displays.All(d => d.Fastest.RefreshHz <= d.Current.RefreshHz) && engine.GetStatus(tweak).State == TweakState.Off)
                    return new Compatibility(SupportLevel.AlreadyOptimal,
                        [new Requirement("Refresh rate", true,
                            displays.Count == 1 ? "Your display already runs at its highest refresh rate for its resolution" :
                            $"All {displays.Count} displays already run at their highest refresh rate for their resolution"),
                         .. requirements]);
                // Returns before building actions, so display checks alone decide this tweak.
                return new Compatibility(SupportLevel.Supported, requirements);

            case 18:
                requirements.Add(new Requirement("Connected network adapter", hardware.ActiveInterfaceIds.Count > 0,
                    hardware.ActiveInterfaceIds.Count > 0 ? $"{hardware.ActiveInterfaceIds.Count} connected" : "No connected network adapter"));
                break;

            case 19:
                requirements.Add(new Requirement("Ethernet or Wi-Fi adapter", hardware.PhysicalNetAdapters.Count > 0,
                    hardware.PhysicalNetAdapters.Count > 0
                        ? string.Join(", ", hardware.PhysicalNetAdapters.Select(n => n.Name))
                        : "No physical network adapter found"));
                break;

            // DNS providers are measured when applied.
            case 21:
                requirements.Add(new Requirement("Internet connection", true,
                    "DNS providers are measured from your connection when you apply"));
                // Returns Unknown before building actions, so the badge reads "Checked when
                // applied".
                return new Compatibility(SupportLevel.Unknown, requirements);

            // BIOS settings, guided. Laptops hide most of them.
            case 22:
                requirements.Add(new Requirement("Desktop motherboard", !hardware.IsLaptop,
                    hardware.IsLaptop
                        ? "Laptop: most BIOS performance settings are hidden by the manufacturer"
                        : "Desktop detected"));
                // A laptop gets Partial rather than Unsupported even though its requirement is
                // unmet.
                return new Compatibility(hardware.IsLaptop ? SupportLevel.Partial : SupportLevel.Supported, requirements);

            case 27:
                bool vcache = hardware.CpuName.Contains("X3D", StringComparison.OrdinalIgnoreCase);
                bool dual = Catalog.IsDualCcdX3d(hardware.CpuName);
                if (dual)
                {
                    requirements.Add(new Requirement("CPU", true,
                        $"{hardware.CpuName}: built on Balanced with its processor settings unchanged, so games stay on the V-Cache cores"));
                    bool optimizer = engine.System.Services.Exists("amd3dvcacheSvc");
                    requirements.Add(new Requirement("AMD 3D V-Cache Performance Optimizer", optimizer,
                        optimizer ? "Installed with the AMD chipset driver" :
                            "Not found. Install the latest AMD chipset driver so games run on the V-Cache cores."));
                    // This is set even when the optimizer service is missing, but that unmet
                    // requirement keeps the final level from reaching AlreadyOptimal.
                    alreadyOptimal = true;
                }
                else
                {
                    requirements.Add(new Requirement("CPU", true,
                        vcache ? $"{hardware.CpuName}: core parking is kept on for V-Cache scheduling" : hardware.CpuName));
                    alreadyOptimal = vcache;
                }
                break;

        }

        IReadOnlyList<TweakAction> planned;
        // Any exception from building the actions becomes an Unknown verdict whose requirement
        // carries the exception message.
        try { planned = engine.BuildActions(tweak, options); }
        catch (Exception ex)
        {
            requirements.Add(new Requirement("Detection", false, ex.Message));
            return new Compatibility(SupportLevel.Unknown, requirements);
        }

        // Which files exist right now, so the panel can say "3 of 4" before the user commits.
        int reachable = 0;
        // Actions other than the three file-based kinds leave ok true, so they always count as
        // reachable.
        foreach (var action in planned)
        {
            bool ok = true;
            switch (action)
            {
                case EditIniFile ini:
                    // The requirement is met when at least one file resolves.
                    ok = ini.ResolveFiles().Count > 0;
                    requirements.Add(new Requirement(ini.Label, ok,
                        ok ? "Settings file found" : "Settings file not found. Launch the game once first."));
                    break;
                case EditGameSettingsFile cvars:
                    ok = cvars.ResolveFiles().Count > 0;
                    requirements.Add(new Requirement(cvars.Label, ok,
                        ok ? "Settings file found" : "Settings file not found. Launch the game once first."));
                    break;
                case InstallZipFiles installer:
                    // Environment variables in the destination pattern are expanded before the
                    // folder is checked.
                    ok = Directory.Exists(Environment.ExpandEnvironmentVariables(installer.DestinationPattern));
                    requirements.Add(new Requirement(installer.Label, ok, ok ? "Game folder found" : "Game not installed"));
                    break;
            }
            if (ok) reachable++;
        }

        // A settings pack built from the user's game list can come back with nothing to write.
        if (tweak.Id == 3)
        {
            requirements.Add(new Requirement("Games added", planned.Count > 0,
                planned.Count > 0 ? "Uses the games in your list" : "Add at least one game"));
            // With no games the verdict is NeedsSetup, and its summary becomes "Add at least one
            // game".
            if (planned.Count == 0) return new Compatibility(SupportLevel.NeedsSetup, requirements);
        }

        // Advisor tweaks are exempt. For any other tweak, an empty plan with everything met gets
        // an unmet requirement, so the level falls to Unsupported, because reachable is 0, and the
        // summary reads "Nothing on this PC needs changing".
        if (tweak.Kind != TweakKind.Advisor && planned.Count == 0 && requirements.All(r => r.Met))
            requirements.Add(new Requirement("Something to change", false, "Nothing on this PC needs changing"));

        // Example: four ini actions with three files found leaves one unmet requirement and a
        // reachable count of 3, which gives Partial. With none found the reachable count is 0,
        // which gives Unsupported.
        var level = requirements.All(r => r.Met)
            ? (alreadyOptimal ? SupportLevel.AlreadyOptimal : SupportLevel.Supported)
            : reachable == 0 ? SupportLevel.Unsupported : SupportLevel.Partial;
        return new Compatibility(level, requirements);
    }
}
