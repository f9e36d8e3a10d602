using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Obderel.Core.Tweaks.Firmware;

namespace Obderel.App.ViewModels;

/// <summary>One numbered step in the BIOS wizard — the tiny "where am I" indicator.</summary>
public sealed record BiosStepItem(int Number, string Label, bool IsDone, bool IsCurrent);

/// <summary>
/// View-model wrapper around one review-sheet row: the setting's own copy plus the live state
/// from the BIOS (desired / changes / locked / wrong platform), and the IsSelected the sheet
/// checkbox binds to.
/// </summary>
public sealed partial class BiosSettingRowViewModel : ObservableObject
{
    public BiosSettingRowViewModel(BiosSettingReview review, bool setByObderel, BiosGoal goal)
    {
        Review = review;
        // Only matters for Done rows, where it picks between "Set by Obderel" and "Already set on
        // this PC".
        SetByObderel = setByObderel;
        // Runs once at construction; calling Preselect again on a goal change overwrites any ticks
        // the user made by hand.
        Preselect(goal);
    }

    /// <summary>Ticks the row when it can change and the setting belongs to the chosen goal.</summary>
    public void Preselect(BiosGoal goal)
    {
        // A row that isn't in the Changes state is never ticked, even when its goal matches, so
        // Done or locked rows stay off after a goal switch.
        IsSelected = CanSelect && Setting.PreselectedFor(goal);
    }

    public BiosSettingReview Review { get; }
    public BiosSetting Setting => Review.Setting;

    /// <summary>True when the last recorded step wrote this setting — Reset can undo those.</summary>
    public bool SetByObderel { get; }
    [ObservableProperty] public partial bool IsSelected { get; set; }

    public string Title => Setting.Title;
    public string Detail => Setting.Detail;
    public string? Caution => Setting.Caution;
    /// <summary>
    /// A caution only shows on rows that can still change; a Done or locked row hides it.
    /// </summary>
    public bool HasCaution => Caution is not null && CanSelect;

    /// <summary>Only <see cref="BiosSettingState.Ready"/> rows can be ticked — done/locked/etc don't.</summary>
    public bool CanSelect => Review.State == BiosSettingState.Ready;

    /// <summary>Already at the recommendation — a green check instead of a dead switch.</summary>
    public bool IsDone => Review.State == BiosSettingState.AlreadySet;

    /// <summary>Small orange marker on goal-preselected rows so you know why they are on.</summary>
    public string GoalTag => Setting.Goal switch
    {
        BiosGoal.Fps => "FPS",
        BiosGoal.InputLag => "Input lag",
        _ => ""
    };

    /// <summary>
    /// Settings with no FPS or input-lag goal map to an empty tag, and the marker is hidden for
    /// them.
    /// </summary>
    public bool HasGoalTag => GoalTag.Length > 0;

    /// <summary>Human group name for the rail chip and row kicker — not the raw enum.</summary>
    public string GroupName => Setting.Group switch
    {
        BiosGroup.CpuPower => "CPU power",
        BiosGroup.Fabric => "Infinity Fabric",
        BiosGroup.Pcie => "PCIe",
        BiosGroup.Clocks => "Clocks and latency",
        BiosGroup.Storage => "Storage",
        BiosGroup.Usb => "USB and wake",
        BiosGroup.Sleep => "Sleep",
        BiosGroup.Cpu => "CPU features",
        BiosGroup.Security => "Security features",
        BiosGroup.Protection => "Hardware protection",
        _ => "Extras"
    };

    /// <summary>The right-hand status line: what would change, already set, or why it is off the list.</summary>
    public string StatusText => Review.State switch
    {
        BiosSettingState.Ready => string.Join("\n",
            Review.Changes.Select(c => $"{c.Question}: {c.FromLabel} → {c.ToLabel}")),
        BiosSettingState.AlreadySet => SetByObderel ? "Set by Obderel" : "Already set on this PC",
        _ => Review.Reason ?? ""
    };
}
