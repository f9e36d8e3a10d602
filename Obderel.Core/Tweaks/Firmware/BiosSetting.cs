using System.Collections.Generic;

namespace Obderel.Core.Tweaks.Firmware;

/// <summary>
/// One firmware candidate: what the user can ask to have changed, where that
/// toggle lives in the firmware's own language, and when it is safe to
/// suggest.
///
/// Recommended means "preselected when this user's goal matches".
/// </summary>
public sealed record BiosSetting(
    string Id,
    BiosGroup Group,
    string Title,
    string Detail,
    IReadOnlyList<string> Questions,
    IReadOnlyList<string> Targets,
    bool Recommended = true,
    CpuMaker Cpu = CpuMaker.Unknown,
    string? Caution = null,
    bool NeedsDiscreteGpu = false,
    BiosGoal Goal = BiosGoal.Both)
{
    /// <summary>
    /// True when the entry is recommended and matches this goal.
    /// </summary>
    public bool PreselectedFor(BiosGoal goal) => Recommended && (Goal & goal) != 0;

    /// <summary>
    /// True when this entry should be offered on this machine; otherwise
    /// reason says why not.
    /// </summary>
    public bool AppliesTo(BiosContext context, out string? reason)
    {
        reason = null;

        // An entry with Unknown applies to every processor, but a machine whose maker is Unknown
        // fails every maker-specific entry.
        if (Cpu != CpuMaker.Unknown && context.Cpu != Cpu)
        {
            // Any required maker other than Amd is reported as Intel.
            reason = $"For {(Cpu == CpuMaker.Amd ? "AMD" : "Intel")} processors.";
            return false;
        }

        // The processor check runs first, so an entry failing both checks reports only the
        // processor reason.
        if (NeedsDiscreteGpu && !context.HasDiscreteGpu)
        {
            reason = "Needs a separate graphics card; your display may run on the integrated GPU.";
            return false;
        }

        // The reason stays null whenever the entry applies.
        return true;
    }
}
