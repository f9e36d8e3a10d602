/*
 * Enums and a runner interface used by BIOS setting work. They cover a setting's readiness, the
 * CPU maker, the tuning goal, the setting group, and asynchronous execution of a batch file.
 */
namespace Obderel.Core.Tweaks.Firmware;

public enum BiosSettingState
{
    Ready,
    AlreadySet,
    NotFound,
    NotApplicable,
}

public enum CpuMaker { Unknown, Amd, Intel }

/// <summary>
/// Flags: Both is 3, so a bitwise test matches either goal.
/// </summary>
[Flags]
public enum BiosGoal
{
    Fps = 1,
    InputLag = 2,
    Both = Fps | InputLag,
}

public enum BiosGroup
{
    CpuPower,
    Fabric,
    Pcie,
    Clocks,
    Storage,
    Usb,
    Sleep,
    Cpu,
    Security,
    Protection,
    Extras,
}

public interface IScewinCommandRunner
{
    /// <summary>
    /// Returns the process exit code together with its output, and can be cancelled through ct.
    /// </summary>
    Task<(int ExitCode, string Output)> RunAsync(string directory, string batchFile, CancellationToken ct);
}
