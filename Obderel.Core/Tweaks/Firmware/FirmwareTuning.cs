using System;
using System.Collections.Generic;

namespace Obderel.Core.Tweaks.Firmware;

/// <summary>One question to change: its current option and the option to switch to.</summary>
public sealed record FirmwareChange(string Question, string FromCode, string FromLabel, string ToCode, string ToLabel);

/// <summary>What a catalog entry comes to for this BIOS: its state, the changes to make, and why not.
/// Notes record what's already set.</summary>
public sealed record BiosSettingReview(
    BiosSetting Setting, BiosSettingState State, IReadOnlyList<FirmwareChange> Changes, string? Reason)
{
    /// <summary>
    /// For Ready and AlreadySet this holds the already-set questions; NotFound from a blocked
    /// duplicate keeps them too.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
