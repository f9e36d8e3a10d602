/*
 * Builds one fixed, read-only catalogue of firmware menu changes as BiosSetting entries, created
 * once when the class is first used. Each entry is built from the same positional arguments: an
 * id, a group, a title, a description, the menu names the setting may carry on different boards,
 * the values to pick, a flag, a CpuMaker filter (Unknown on entries not tied to one maker), an
 * optional warning text, a second flag and a goal. Every entry with a warning text has false in
 * the first flag. Some name lists splice in numbered names with Enumerable.Range(start, count):
 * for example Range(1, 20) yields "PCH PCIE1 LTR" through "PCH PCIE20 LTR". Value lists may mix
 * choices for different settings in one entry, so they are not paired one-to-one with names.
 */
namespace Obderel.Core.Tweaks.Firmware;

/// <summary>
/// The catalogue of firmware settings that can be changed.
/// </summary>
public static class BiosSettings
{
    /// <summary>
    /// Shared list of the two spellings for turning a setting off, passed as the same array
    /// instance to every entry that names it, so changing an element here would change all of those
    /// entries at once. It must stay declared above All: static initializers run in textual order,
    /// and moved below, it would still be null when All's entries are built. Entries that need
    /// extra alternatives, such as "No Power Down" or "0.0%", write their own arrays instead.
    /// </summary>
    private static readonly string[] Off = ["Disabled", "Disable"];
    /// <summary>
    /// Counterpart of Off for settings that must be switched on, used here by the PCIe PLL and
    /// Intel latency entries. The same ordering rule applies: it must be initialized before All
    /// reads it. Entries that also accept "Auto" spell out their own arrays instead.
    /// </summary>
    private static readonly string[] On = ["Enabled", "Enable"];

    /// <summary>Every known firmware setting.</summary>
    public static IReadOnlyList<BiosSetting> All { get; } =
    [
        // CPU power management.
        new("amd-cstates", BiosGroup.CpuPower,
            "Global C-states off",
            "Keeps cores out of deep sleep so they answer instantly, with the power supply idle " +
            "control on Typical Current Idle. Raises idle power and temperature a little, and can " +
            "cost some single-core boost.",
            ["Global C-state Control", "DF Cstates", "DF C-states", "ACPI _CST C1 Declaration", "Power Supply Idle Control"],
            ["Disabled", "Disable", "Typical Current Idle"],
            true, CpuMaker.Amd, null, false, BiosGoal.InputLag),

        new("intel-cstates", BiosGroup.CpuPower,
            "CPU C-states off",
            "Keeps cores out of deep sleep (C1E and package C-states included) so they answer " +
            "instantly. Raises idle power and temperature a little, and can cost some single-core " +
            "boost.",
            ["CPU C-states", "CPU C States Support", "Intel C-State", "Enhanced C-states", "C states",
             "C-States Control", "CState Pre-Wake", "C1E Support", "Enhanced Halt State (C1E)",
             "CPU Enhanced Halt (C1E)", "Package C State Limit", "Package C State limit"],
            ["Disabled", "Disable", "C0/C1", "C1"],
            true, CpuMaker.Intel, null, false, BiosGoal.InputLag),

        new("memory-power-down", BiosGroup.CpuPower,
            "Memory power-down off",
            "Stops the memory controller putting RAM into low-power mode between accesses.",
            ["Power Down Enable", "Power Down Mode"],
            ["Disabled", "Disable", "No Power Down"],
            true, CpuMaker.Unknown, null, false, BiosGoal.Both),

        new("amd-power-features", BiosGroup.CpuPower,
            "AMD platform power saving off",
            "Turns off chipset power saving, PCIe speed power policy, SmartShift and audio " +
            "co-processor gating.",
            ["Chipset Power Saving Features", "PSPP Policy", "SmartShift Enable",
             "ACP Power Gating", "ACP CLock Gating", "ACP Clock Gating"],
            Off, true, CpuMaker.Amd, null, false, BiosGoal.Both),

        new("intel-power-features", BiosGroup.CpuPower,
            "Intel energy-efficiency features off",
            "Turns off Energy Efficient P-state and Turbo, Race To Halt, Ring Down Bin and " +
            "autonomous P-state grouping.",
            ["Energy Efficient P-state", "Energy Efficient Turbo", "Race To Halt (RTH)",
             "Ring Down Bin", "HwP Autonomous EPP Grouping", "HwP Autonomous Per Core P State",
             "Per Core P State OS control mode", "CLPO Enable", "CLPO Power Control", "CLPO Performance Control"],
            Off, true, CpuMaker.Intel, null, false, BiosGoal.Both),

        new("power-gating", BiosGroup.CpuPower,
            "Platform power gating off",
            "Keeps on-board controllers powered instead of gating them off when idle.",
            ["Power Gating", "FIVR Dynamic PM", "USB2 PHY Sus Well Power Gating",
             "Enable 8254 Clock Gate", "EC Low Power Mode", "PCH Cross Throttling"],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.InputLag),

        new("amd-cool-quiet", BiosGroup.CpuPower,
            "Cool'n'Quiet and P-state reporting off",
            "Holds the CPU at full clock instead of letting it slow down when idle. Noticeably more heat and power at idle.",
            ["AMD Cool&Quiet function", "PSS Support"],
            Off,
            false, CpuMaker.Amd, "The CPU stays at full speed all the time.",
            false, BiosGoal.InputLag),

        new("intel-speedstep", BiosGroup.CpuPower,
            "SpeedStep and Speed Shift off",
            "Holds the CPU at full clock instead of letting Windows or the CPU lower it. Noticeably more heat and power at idle.",
            ["Intel SpeedStep Technology", "Intel(R) SpeedStep(tm)", "EIST", "CPU EIST Function",
             "Intel Speed Shift Technology", "Intel(R) Speed Shift Technology",
             "Intel(R) Speed Shift Technology Interrupt Control"],
            Off,
            false, CpuMaker.Intel, "The CPU stays at full speed all the time.",
            false, BiosGoal.InputLag),

        new("amd-link-dpm", BiosGroup.CpuPower,
            "Link clock power management off",
            "Keeps the PCIe link clock (LCLK) at full speed.",
            ["LCLK DPM", "LCLK DPM Enhanced PCIe Detection"],
            Off, false, CpuMaker.Amd, null, false, BiosGoal.InputLag),

        new("amd-boost", BiosGroup.CpuPower,
            "Core Performance Boost and preferred cores on",
            "Keeps Precision Boost on and lets Windows send games to the fastest cores (CPPC and CPPC Preferred Cores).",
            ["Core Performance Boost", "CPPC", "CPPC Preferred Cores"],
            ["Enabled", "Enable", "Auto"],
            true, CpuMaker.Amd, null, false, BiosGoal.Both),

        new("intel-boost", BiosGroup.CpuPower,
            "Turbo Boost and Turbo Boost Max 3.0 on",
            "Keeps Turbo Boost on and lets Windows send games to the fastest cores (Turbo Boost Max 3.0).",
            ["Intel(R) Turbo Boost Technology", "Turbo Mode", "Intel Turbo Boost Technology",
             "Intel(R) Turbo Boost Max Technology 3.0", "Turbo Boost Max Technology 3.0",
             "Intel Turbo Boost Max Technology 3.0"],
            ["Enabled", "Enable"],
            true, CpuMaker.Intel, null, false, BiosGoal.Both),

        // Infinity Fabric: the on-die network linking cores, memory and I/O.
        new("amd-apbdis", BiosGroup.Fabric,
            "Infinity Fabric locked at full speed",
            "Sets APBDIS to 1 with the SoC fixed at P0, and SoC/Uncore OC Mode on, so the fabric " +
            "between cores, memory and I/O never slows down at idle.",
            ["APBDIS", "Fixed SOC Pstate", "SoC/Uncore OC Mode"],
            ["1", "P0", "Enabled"],
            true, CpuMaker.Amd, null, false, BiosGoal.Both),

        new("amd-nbio-dpm", BiosGroup.Fabric,
            "Fabric and I/O clock power management off",
            "Holds the I/O die (NBIO) at its top DPM level and stops the fabric clock (FCLK) " +
            "power-managing itself.",
            ["NBIO DPM Control", .. Enumerable.Range(0, 4).Select(n => $"Socket 0 NBIO {n} Target DPM Level"),
                "FEATURE FCLK DPM"],
            ["Manual", "2", "Disabled", "Disable"],
            true, CpuMaker.Amd, null, false, BiosGoal.Both),

        new("amd-uclk", BiosGroup.Fabric,
            "Memory controller at memory clock (UCLK = MEMCLK)",
            "Runs the memory controller at the same clock as the RAM instead of half of it, which cuts memory latency on Ryzen 7000 and later.",
            ["UCLK DIV1 MODE", "UCLK DIV1 Mode"],
            ["UCLK=MEMCLK", "UCLK==MEMCLK"],
            false, CpuMaker.Amd, "Above about DDR5-6400 the controller may not run this fast and the PC can fail to start; clear CMOS if it does.",
            false, BiosGoal.Both),

        // PCI Express.
        new("rebar", BiosGroup.Pcie,
            "Resizable BAR on",
            "Turns on Above 4G Decoding and Resizable BAR so the CPU can reach all of the graphics " +
            "card's memory at once. Raises FPS in many recent games on RTX 30 / RX 6000 / Arc and " +
            "newer cards; older cards ignore it.",
            ["Above 4G Decoding", "Above 4G memory/Crypto Currency mining", "Above 4GB MMIO BIOS assignment",
             "Re-Size BAR Support", "Resize BAR Support", "Re-Size BAR", "Resizable BAR",
             "Resizable BAR Support", "PCIe Resizable BAR Support"],
            ["Enabled", "Enable", "Auto"],
            true, CpuMaker.Unknown, null, true, BiosGoal.Both),

        new("pcie-aspm", BiosGroup.Pcie,
            "PCIe ASPM off",
            "Stops PCIe links (graphics card, NVMe, network) dropping into low-power states, which add wake-up latency.",
            ["ASPM", "Native ASPM", "PCIe ASPM", "CPU PCIE ASPM Mode Control", "DMI Link ASPM Control",
             "DMI Gen3 ASPM Control", "DMI Gen3 ASPM", "EMI Link ASPM Control",
             "Agressive Link PM Capability", "Aggressive Link PM Capability"],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.Both),

        new("pcie-l1ss", BiosGroup.Pcie,
            "PCIe L1 substates off",
            "Stops PCIe devices entering their deepest link sleep.",
            ["PM L1 SS", "L1 Substates", "PCIe Power Management Features"],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.InputLag),

        new("pcie-native-pm", BiosGroup.Pcie,
            "PCIe native power management off",
            "Leaves PCIe power management to the BIOS defaults instead of the OS's power-saving.",
            ["PCIe Native Power Management", "PCI Express Native Power Management", "PME SCI"],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.InputLag),

        new("pcie-ltr", BiosGroup.Pcie,
            "Latency tolerance reporting off",
            "Stops devices telling the platform they can tolerate slower responses (LTR, OBFF).",
            ["LTR", "LTR Mechanism Enable", "LTR Lock", "OBFF", .. Enumerable.Range(1, 20).Select(n => $"PCH PCIE{n} LTR")],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.InputLag),

        new("pcie-clock-gating", BiosGroup.Pcie,
            "PCIe clock gating off",
            "Keeps PCIe reference clocks running instead of gating them when links idle.",
            ["PCI Express Clock Gating", "PCI Express Power Gating", "Enable ClockReq Messaging", "Enable ClockReq Menssaging",
                .. Enumerable.Range(0, 18).Select(n => $"ClkReq for Clock{n}"), "CLKREQ Mapping Override",
                .. Enumerable.Range(1, 20).Select(n => $"PCIE{n} CLKREQ Mapping Override")],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.InputLag),

        new("pcie-gen2-pll", BiosGroup.Pcie,
            "Keep the PCIe PLL powered",
            "Turns on \"Disable Gen2 PLL Shutdown and L1 Controller Power Gating\" so the PCIe PLL never powers down.",
            ["Disable Gen2 Pll Shutdown and L1 Controller Power Gating",
             "Disable Gen2 Pll Shutdown and L1 Controller Power gating"],
            On, true, CpuMaker.Unknown, null, false, BiosGoal.InputLag),

        new("pcie-aer", BiosGroup.Pcie,
            "PCIe error reporting interrupts off",
            "Turns off Advanced Error Reporting interrupts, which some boards fire repeatedly for harmless link errors.",
            ["Advanced Error Reporting", "Advanced Error Reporting (AER)"],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.Both),

        new("pcie-device-d3", BiosGroup.Pcie,
            "Device D3 sleep off",
            "Stops on-chip devices (USB, audio, PCIe ports) dropping into D3 sleep.",
            ["ACPI D3 Support", "ACPI D3Cold Support", "Internal PCIe GPP 0 D3", "SOC GPU D3",
             "SOC HD Audio D3", "SOC USB3.1 D3", "SOC ACP D3", "SOC Azalia D3", "SOC USB2.0 D3",
             "SOC USB3.1 for USB4 D3", "SOC USB4 D3", "Internal USB4 PCIe Tunneling D3",
             "SOC USB4 PCIe Endpoint D3"],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.InputLag),

        new("intel-pep", BiosGroup.Pcie,
            "Modern Standby device constraints off",
            "Removes the per-device low-power constraints Intel boards report for Modern Standby.",
            ["PEP SATA", "PEP PCIe Storage", "PEP PCIe LAN", "PEP PCIe WLAN", "PEP PCIe GFX",
                "PEP PCIe Other", "PEP SATA Controller", .. Enumerable.Range(0, 6).Select(n => $"PEP SATA PORT{n}"), "PEP SATA NVM1", "PEP SATA NVM2",
                "PEP SATA NVM3", "PEP GNA", "PEP enumerated SATA ports", "PEP UART",
                .. Enumerable.Range(0, 8).Select(n => $"PEP I2C{n}"),
                "PEP XHCI", "PEP Audio", "PEP CSME", "PEP HECI3", "PEP LAN(GBE)", "PEP THC0", "PEP THC1",
                "PEP TCSS", "PEP VMD", "PEP EMMC", "PEP IPU", "PEP Graphics", "PEP CPU", "PEP PEG0",
                "PEP TBT RP"],
            ["No Constraint", "Disabled", "Disable"],
            true, CpuMaker.Intel, null, false, BiosGoal.InputLag),

        new("intel-max-payload", BiosGroup.Pcie,
            "PCIe max payload 256 bytes",
            "Raises the PCIe max payload size on the graphics slots to 256 bytes.",
            ["PEG0 Max Payload size", "PEG1 Max Payload size", "PEG2 Max Payload size",
             "PEG3 Max Payload size"],
            ["256 TLP"],
            false, CpuMaker.Intel, null, false, BiosGoal.Both),

        // Clocks.
        new("spread-spectrum", BiosGroup.Clocks,
            "Spread spectrum off",
            "Keeps system clocks at a fixed frequency instead of wobbling them slightly to reduce radio interference.",
            ["Spread Spectrum", "Spread Spectrum Control", "CPU Spread Spectrum", "FCH Spread Spectrum",
             "SB Clock Spread Spectrum", "Clock Spread Spectrum", "BCLK Spread Spectrum",
             "PCIE/DMI Spread Spectrum", "PCIE Spread Spectrum", "PCIe Spread Spectrum Clocking",
             "VRM Spread Spectrum", "FIVR Spread Spectrum", "Pcie Pll SSC"],
            ["Disabled", "Disable", "0.0%"],
            true, CpuMaker.Unknown, null, false, BiosGoal.Both),

        new("intel-latency", BiosGroup.Clocks,
            "Intel latency options on",
            "Turns on PCI Delay Optimization, DRAM Latency Enhance and Legacy IO Low Latency where the board offers them.",
            ["PCI Delay Optimization", "DRAM Latency Enhance", "Legacy IO Low Latency"],
            On, true, CpuMaker.Intel, null, false, BiosGoal.Both),

        new("intel-serial-irq", BiosGroup.Clocks,
            "Serial IRQ continuous mode",
            "Sets Serial IRQ Mode to Continuous instead of Quiet.",
            ["Serial IRQ Mode"],
            ["Continuous"],
            true, CpuMaker.Intel, null, false, BiosGoal.InputLag),

        // Storage: SATA power saving.
        new("sata-power", BiosGroup.Storage,
            "SATA link power saving off",
            "Stops SATA drives and links entering partial, slumber and device-sleep states.",
            ["SATA Partial State Capability", "SATA Slumber State Capability",
                "Aggressive LPM Support", "Aggresive SATA Device Sleep Port 0",
                "Aggresive SATA Device Sleep Port 1", "Socket1 DevSlp0 Enable",
                "Socket1 DevSlp1 Enable", .. Enumerable.Range(0, 5).Select(n => $"Device Sleep for AHCI Port {n}")],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.InputLag),

        // USB.
        new("usb-smi", BiosGroup.Usb,
            "USB legacy SMI off",
            "Stops the BIOS trapping USB activity with system-management interrupts.",
            ["USB ecc SMI Enable"],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.InputLag),

        new("usb-handoff", BiosGroup.Usb,
            "XHCI/EHCI hand-off off",
            "Leaves the USB controllers with the BIOS until Windows takes them, as Windows 10 and 11 do anyway.",
            ["XHCI Hand-off", "EHCI Hand-off"],
            Off, false, CpuMaker.Unknown, "On a few boards, USB keyboards stop working in boot menus until Windows loads.",
            false, BiosGoal.InputLag),

        new("wake-events", BiosGroup.Usb,
            "Wake from off by LAN and USB off",
            "Stops network and USB devices waking the PC from soft-off.",
            ["LAN Wake From DeepSx", "SLP_LAN# Low on DC Power", "USB S5 Wakeup Support"],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.Both),

        // Sleep.
        new("sleep-states", BiosGroup.Sleep,
            "Sleep and Modern Standby off",
            "Removes S3 sleep and Modern Standby so the PC never half-sleeps during a session.",
            ["ACPI Sleep State", "ACPI Standby State", "S3/Modern Standby Support"],
            ["Suspend Disabled", "Disabled", "Disable"],
            false, CpuMaker.Unknown, "Sleep disappears from the Start menu; shut down or hibernate instead.",
            false, BiosGoal.InputLag),

        new("hibernation", BiosGroup.Sleep,
            "Firmware hibernation support off",
            "Turns off the BIOS's hibernation support.",
            ["Enable Hibernation"],
            ["Disabled", "Disable"],
            false, CpuMaker.Unknown, "Hibernate and Fast Startup stop working.",
            false, BiosGoal.InputLag),

        // CPU.
        new("smt", BiosGroup.Cpu,
            "SMT / Hyper-Threading off",
            "Runs one thread per core. Helps a few older games; most modern games and all multitasking are faster with it on.",
            ["SMT Control", "SMT Mode", "Intel Hyper Threading Technology", "Hyper-Threading"],
            Off, false, CpuMaker.Unknown, "Halves the threads Windows sees. Benchmark your games before and after.",
            false, BiosGoal.Both),

        new("pbo", BiosGroup.Cpu,
            "Precision Boost Overdrive on",
            "Lets the CPU boost longer within AMD's own temperature and board limits.",
            ["Precision Boost Overdrive", "Precision Boost Overdrive Scalar Ctrl", "Precision Boost Overdrive Scalar"],
            ["Enabled", "Enable", "Auto"],
            false, CpuMaker.Amd, "Draws more power and runs hotter; needs good cooling.", false, BiosGoal.Fps),

        new("intel-abt", BiosGroup.Cpu,
            "Intel Adaptive Boost off",
            "Turns off Adaptive Boost Technology for steadier, cooler all-core clocks.",
            ["Intel(R) Adaptive Boost Technology", "Regulate Frequency by above Threshold"],
            Off, false, CpuMaker.Intel, null, false, BiosGoal.InputLag),

        new("virtualization", BiosGroup.Cpu,
            "CPU virtualization off",
            "Turns off SVM / VT-x. Frees a little overhead only if you never use virtual machines.",
            ["SVM Mode", "SVM Enable", "Intel Virtualization Technology", "Intel Virtualization Tech",
             "Intel (VMX) Virtualization Technology"],
            Off,
            false, CpuMaker.Unknown, "Breaks WSL, Hyper-V, Windows Sandbox, Android emulators, memory integrity, and anti-cheats that need VBS.",
            false,
            BiosGoal.Both),

        new("igpu", BiosGroup.Cpu,
            "Integrated graphics off",
            "Turns off the CPU's built-in graphics when a graphics card drives your displays.",
            ["Integrated Graphics", "iGPU Configuration"],
            ["Disabled", "Disable", "iGPU Disabled"],
            false, CpuMaker.Unknown, "Displays plugged into the motherboard go dark; Quick Sync stops working.",
            true, BiosGoal.Both),

        new("intel-extras", BiosGroup.Cpu,
            "Intel GNA and RMT off",
            "Turns off the Gaussian & Neural Accelerator and RMT, unused by games.",
            ["GNA Device (B0:D8:F0)", "Intel RMT State", "HID Event Filter Driver"],
            Off, true, CpuMaker.Intel, null, false, BiosGoal.Both),

        // Security.
        new("memory-protection", BiosGroup.Security,
            "Memory encryption and SGX off",
            "Turns off AMD memory encryption (TSME) and Intel SGX enclaves. Games and anti-cheats use neither.",
            ["TSME", "Software Guard Extensions (SGX)", "SW Guard Extensions (SGX)"],
            Off,
            true, CpuMaker.Unknown, null,
            false,
            BiosGoal.Both),

        new("smm-checks", BiosGroup.Security,
            "SMM protection checks off",
            "Turns off the firmware's System Management Mode checks and runtime SMM polling.",
            ["Runtime SMM Polling", "SMM Code Access Check", "SMM Use Block Indication", "SMM Use SMM en-US Indication"],
            Off,
            false, CpuMaker.Unknown, "Weakens protection against firmware-level malware; Windows Secured-core checks may report it off.", false, BiosGoal.InputLag),

        // Protection.
        new("thermal-throttling", BiosGroup.Protection,
            "Thermal throttling off",
            "Stops the CPU and the board's power stage slowing down when they get hot (Thermal Monitor, PROCHOT, VRM thermal control).",
            ["Thermal Monitor", "Intel Adaptive Thermal Monitor", "CPU Thermal Monitor",
             "Prochot VRM Throttling", "CPU VRM Thermal Control"],
            Off,
            false, CpuMaker.Unknown, "Nothing slows the CPU down when it overheats; it can only shut off. Needs strong cooling.", false, BiosGoal.Both),

        new("fan-full-speed", BiosGroup.Protection,
            "Fans and pump at full speed",
            "Runs CPU, case fans and the AIO pump at full speed instead of following a temperature curve.",
            ["CPU Fan Profile", "Chassis Fan 1 Profile", "Chassis Fan 2 Profile", "Chassis Fan 3 Profile",
             "AIO Pump Profile", "CPU_FAN Speed Control", "SYS_FAN1 Speed Control", "SYS_FAN2 Speed Control",
             "SYS_FAN3 Speed Control"],
            ["Full Speed"],
            false, CpuMaker.Unknown, "Much louder. Your fan curves in BIOS setup are replaced.", false, BiosGoal.Fps),

        new("watchdogs", BiosGroup.Protection,
            "Watchdogs and machine check off",
            "Turns off the core and board watchdog timers, machine-check reporting and the three-strike counter.",
            ["Core Watchdog Timer Enable", "WDT Enable", "MachineCheck", "Three Strike Counter"],
            Off,
            false, CpuMaker.Unknown, "Hardware errors go unreported, and a hung PC no longer resets itself.", false, BiosGoal.InputLag),

        new("intel-tvb", BiosGroup.Protection,
            "Thermal Velocity Boost off",
            "Turns off Intel's temperature-based extra boost and its voltage optimizations for steadier clocks.",
            ["Thermal Velocity Boost", "Enhanced Thermal Velocity Boost", "Intel Thermal Velocity Boost Voltage Optimizations",
             "TVB Voltage Optimizations", "TVB Ratio Clipping", "Enhanced TVB", "Overclocking TVB"],
            Off,
            false, CpuMaker.Intel, "Peak single-core boost drops slightly; voltage runs a little higher.", false, BiosGoal.InputLag),

        new("cpu-ratio-extension", BiosGroup.Protection,
            "CPU ratio extension off",
            "Turns off the board's CPU Ratio Extension option.",
            ["CPU Ratio Extension"],
            Off, false, CpuMaker.Unknown, "Board-specific; check your clocks after restarting.", false, BiosGoal.Both),

        // Extras.
        new("vendor-installers", BiosGroup.Extras,
            "Board app auto-install off",
            "Stops the BIOS installing the board maker's app (Armoury Crate, App Center) into Windows.",
            ["Download & Install ARMOURY CRATE app", "APP Center Download & Install", "ASUS Q-Installer"],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.Both),

        new("rgb", BiosGroup.Extras,
            "Motherboard RGB off",
            "Turns off the board's onboard lighting.",
            ["RGB Fusion", "RGB Fusion (Onboard LED)", "RGB LED Settings", "RGB Light",
             "LEDs in System Power On State", "When system is in working state",
             "When system is in sleep, hibernate or soft off states", "LEDs in Sleep, Hibernation, and Soft Off States"],
            ["Off", "Disabled", "Disable", "Aura Off"],
            false, CpuMaker.Unknown, null, false, BiosGoal.Both),

        new("erp", BiosGroup.Extras,
            "ErP off",
            "Turns off the EU low-standby-power mode. Most boards ship with it off already.",
            ["ErP Ready", "ErP"],
            Off, true, CpuMaker.Unknown, null, false, BiosGoal.Both),

        new("mce", BiosGroup.Extras,
            "ASUS MultiCore Enhancement off",
            "Puts back Intel's stock turbo limits on ASUS boards instead of the board's raised ones.",
            ["Asus Multicore Enhancement", "ASUS MultiCore Enhancement"],
            ["Disabled", "Disable", "Disabled - Enforce All limits"],
            false, CpuMaker.Unknown, "Can lower all-core clocks under heavy load.", false, BiosGoal.InputLag)
    ];
}
