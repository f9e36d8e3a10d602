/*
 * Builds a list of firmware advice by running a fixed sequence of checks that each append findings
 * to one shared list, then adds a fixed Resizable BAR note and, on laptops, a laptop note. Board
 * identity comes from a firmware probe, memory speed and VBS status from WMI queries, Secure Boot
 * from a registry value, and CPU advice from the processor name. The WMI checks catch
 * ManagementException, so a failed query contributes nothing. Findings appear in the order the
 * checks run.
 */
using System.Management;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>A finding from the firmware checks.</summary>
public sealed record BiosFinding(string Title, string Detail, FindingLevel Level);

/// <summary>
/// Inspects the firmware-level settings that decide how fast the whole machine boots and runs games:
/// memory speed, the XMP/EXPO profile, Secure Boot, virtualization-based security, and anti-cheat
/// compatibility.
///
/// None of these can be changed from Windows, so this advises rather than applies: what your board
/// manufacturer (AMD, Intel, ASUS, MSI, Gigabyte) calls the option, and where it lives.
/// </summary>
public static class BiosAdvisor
{
    /// <summary>Run the checks and report findings.</summary>
    public static IReadOnlyList<BiosFinding> Scan(IHardwareInfo hardware, IRegistry registry)
    {
        // The order of these calls is the order of the findings in the returned list.
        List<BiosFinding> findings = [];
        CheckBoardIdentity(findings, hardware.IsLaptop);
        CheckMemory(findings);
        CheckSecureBoot(findings, registry);
        CheckVbs(findings);
        CheckCpu(findings, hardware);
        findings.Add(new("Resizable BAR", "Obderel offers to turn on \"Above 4G Decoding\" and \"Re-Size BAR Support\" in the BIOS settings list when your board has them; otherwise set them in BIOS setup. Your graphics card also needs to support it (RTX 30 / RX 6000 / Arc and newer).", FindingLevel.Info));
        if (hardware.IsLaptop)
            findings.Add(new("Laptop", "Most laptop BIOSes hide performance settings; use the manufacturer's performance mode (e.g. Armoury Crate, Legion Vantage) instead.", FindingLevel.Info));
        return findings;
    }

    private static void CheckBoardIdentity(List<BiosFinding> findings, bool isLaptop)
    {
        // A null identity from the probe means no board finding is added.
        Tweaks.Firmware.FirmwareIdentity? identity = Tweaks.Firmware.FirmwareIdentityProbe.Read(isLaptop);
        if (identity is null) return;
        string board = identity.BoardManufacturer + " " + identity.BoardProduct;
        string boot = identity.UefiBoot ? "UEFI boot" : "UEFI boot not confirmed";
        // Each identity string is cut to at most 160 or 80 characters; for example, a
        // 200-character board name keeps its first 160. Math.Min keeps the range valid for shorter
        // strings.
        findings.Add(new(
            "Motherboard detected",
            $"{board[..Math.Min(board.Length, 160)]}; BIOS {identity.BiosVersion[..Math.Min(identity.BiosVersion.Length, 80)]} ({identity.BiosVendor[..Math.Min(identity.BiosVendor.Length, 80)]}); {boot}. These identifiers do not establish safe firmware limits.",
            FindingLevel.Info));
    }

    private static void CheckMemory(List<BiosFinding> findings)
    {
        try
        {
            using ManagementObjectSearcher searcher = new(
                "SELECT Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory");
            // Each ManagementObject is disposed right after its three values are read, and missing
            // properties become 0. Sticks that report a configured speed of 0 are dropped, so if
            // no stick reports a speed, no memory finding is added.
            var sticks = searcher.Get().Cast<ManagementObject>()
                .Select(o => { using (o) return (
                    Speed: Convert.ToUInt32(o["Speed"] ?? 0U),
                    Configured: Convert.ToUInt32(o["ConfiguredClockSpeed"] ?? 0U),
                    Type: Convert.ToUInt32(o["SMBIOSMemoryType"] ?? 0U)); })
                .Where(s => s.Configured != 0).ToList();
            if (sticks.Count == 0) return;

            // Takes the slowest configured speed and the fastest rated speed across all sticks.
            // For example, sticks configured at 3200 and 2933 with a top rating of 3600 give
            // configured 2933 and advertised 3600.
            uint configured = sticks.Min(s => s.Configured), advertised = sticks.Max(s => s.Speed);
            // The generation comes from the first stick only, using SMBIOS memory type codes 34
            // for DDR5 and 26 for DDR4. Any other code falls back to the generic label.
            string generation = sticks[0].Type is 34 ? "DDR5" : sticks[0].Type is 26 ? "DDR4" : "RAM";
            // && binds tighter than ||, so this reads as (DDR4 at or below 2666) or (DDR5 at or
            // below 4800). The generic "RAM" label is never treated as possibly slow.
            bool possiblySlow = generation == "DDR4" && configured <= 2666 || generation == "DDR5" && configured <= 4800;
            // Flags memory whose rated speed is more than 5% above its configured speed. With
            // configured 3000 the threshold is 3150, so 3200 triggers the suggestion and 3100 does
            // not, unless the generation floor applies. The "(up to …)" text appears only when
            // advertised is strictly greater.
            if (advertised > configured * 1.05 || possiblySlow)
                findings.Add(new(
                    $"Memory is running at {configured} MT/s",
                    $"Your {generation} is likely rated faster{(advertised > configured ? $" (up to {advertised} MT/s)" : "")}. Enable XMP (Intel) or EXPO/DOCP (AMD) in the BIOS. This is often the single biggest free FPS gain, especially for 1% lows.",
                    FindingLevel.Suggestion));
            else findings.Add(new(
                $"Memory runs at {configured} MT/s",
                "The configured speed matches the speed reported by SMBIOS. Windows cannot confirm whether XMP/EXPO is enabled or whether this is the memory's advertised profile.",
                FindingLevel.Info));
        }
        catch (ManagementException) { }
    }

    private static void CheckSecureBoot(List<BiosFinding> findings, IRegistry registry)
    {
        // A missing key or value yields null through ?., and null or any value other than 0 or 1
        // adds no finding.
        long? value = registry.Get(new(Hive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled"))?.Number;
        if (value == 1)
            findings.Add(new("Secure Boot is on", "Required by several anti-cheats (VALORANT, Battlefield 6, Call of Duty). Leave it on.", FindingLevel.Good));
        else if (value == 0)
            findings.Add(new("Secure Boot is off", "Some games' anti-cheats now refuse to start without it. Enable Secure Boot in the BIOS (requires UEFI boot mode).", FindingLevel.Suggestion));
    }

    private static void CheckVbs(List<BiosFinding> findings)
    {
        try
        {
            using ManagementObjectSearcher searcher = new(
                @"root\Microsoft\Windows\DeviceGuard",
                "SELECT VirtualizationBasedSecurityStatus FROM Win32_DeviceGuard");
            foreach (ManagementObject o in searcher.Get())
                using (o)
                {
                    // Only status 2 produces a finding; any other value, including a missing
                    // property read as 0, adds nothing.
                    if (Convert.ToUInt32(o["VirtualizationBasedSecurityStatus"] ?? 0U) == 2)
                        findings.Add(new("Virtualization-based security is running", "VBS is active, but this status alone does not establish that memory integrity is running or quantify any gaming impact. Check the running Device Guard services and benchmark your workload before changing it.", FindingLevel.Info));
                }
        }
        catch (ManagementException) { }
    }

    private static void CheckCpu(List<BiosFinding> findings, IHardwareInfo hardware)
    {
        string cpu = hardware.CpuName;
        // The X3D check is independent of the vendor checks below, so an X3D name that also
        // contains "AMD" gets both findings.
        if (cpu.Contains("X3D", StringComparison.OrdinalIgnoreCase))
            findings.Add(new("AMD X3D processor", "Keep AMD chipset drivers current and Game Mode on so games run on the V-Cache cores. In the BIOS, leave \"CPPC Dynamic Preferred Cores\" on Auto or Driver.", FindingLevel.Info));
        // AMD is tested before Intel, so a name containing both words gets only the PBO finding.
        if (cpu.Contains("AMD", StringComparison.OrdinalIgnoreCase))
            findings.Add(new("Precision Boost Overdrive", "PBO with a negative Curve Optimizer offset (e.g. -10 to -20, tested for stability) can raise boost clocks at lower temperatures.", FindingLevel.Info));
        else if (cpu.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            findings.Add(new("Intel power limits", "Use your motherboard's Intel Default Settings profile (\"Intel Baseline/Performance\"). It's stable and keeps current BIOS microcode protections on 13th/14th gen.", FindingLevel.Info));
    }
}
