namespace Obderel.Core.Tweaks;

/// <summary>One condition a tweak depends on, worded for the user rather than as a detection failure.</summary>
public sealed record Requirement(string Label, bool Met, string Detail);

/// <summary>Whether a tweak applies to this PC, and every condition it was judged on.</summary>
public sealed record Compatibility(SupportLevel Level, IReadOnlyList<Requirement> Requirements)
{
    /// <summary>The headline shown next to the badge, the reason for the verdict when there is one, otherwise the level itself.</summary>
    public string Summary => Level switch
    {
        SupportLevel.Supported => "Compatible with this PC",
        SupportLevel.Partial => "Partly applies to this PC",
        SupportLevel.Unsupported => Requirements.FirstOrDefault(r => !r.Met)?.Detail ?? "Doesn't apply to this PC",
        SupportLevel.NeedsSetup => Requirements.FirstOrDefault(r => !r.Met)?.Detail ?? "Needs setup",
        SupportLevel.AlreadyOptimal => Requirements.FirstOrDefault()?.Detail ?? "Already at its best on this PC",
        _ => "Checked when applied",
    };
}
