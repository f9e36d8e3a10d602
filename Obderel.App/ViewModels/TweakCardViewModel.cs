/*
 * Turns one optimization definition and its saved options into a card: a set of stored input
 * properties feeds one computed UiState, and almost every label, tone, glyph and button of the
 * card switches on that state. Whenever a property named in Inputs changes, every name in Derived
 * is raised, so all bindings refresh together instead of being raised one by one. The apply,
 * revert, run and BIOS read, write and restore commands each set Op for their whole duration and
 * clear it in a finally block. While Op is set, the card shows a working state, and IsBusy turns
 * away any other command. After an apply, revert or run, the card rereads the engine status,
 * reloads its change preview and asks the page to refresh its summary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obderel.Api;
using Obderel.App.Services;
using Obderel.Core.Platform;
using Obderel.Core.Tweaks;
using Obderel.Core.Tweaks.Firmware;

namespace Obderel.App.ViewModels;

/// <summary>
/// One optimization as a card. The raw <see cref="Outcome"/> (did the last
/// attempt succeed?) and the observed <see cref="TweakState"/> (does the
/// system still say it's on?) are kept apart on purpose: a setting Windows
/// quietly turned back off is a different problem from a failed attempt.
/// </summary>
public sealed partial class TweakCardViewModel : ObservableObject
{
    // Everything that moves with the plan, so one notification refreshes them all.
    private static readonly string[] PlanDerived =
    {
        nameof(PlanText), nameof(PlanTone), nameof(ShowPlanBadge),
        nameof(ShowFreeTag), nameof(ShowPlanNote), nameof(PlanNote),
        nameof(ShowPlanLink), nameof(StateDetail),
    };

    // State is computed from several fields, so the card watches for changes to
    // the inputs rather than relying on anyone to remember each site.
    private static readonly string[] Inputs =
    {
        nameof(IsOwned),
        nameof(State), nameof(AppliedAt), nameof(AppliedNeedsRestart),
        nameof(Compatibility), nameof(OptionsDirty), nameof(GameListChanged),
        nameof(RevertNeedsRestart), nameof(HasScanned), nameof(LastResult),
        nameof(LastRunAt), nameof(PlanNeedsRestart), nameof(PlannedChangeCount),
        nameof(Op), nameof(Result),
    };

    // Everything derived from the inputs above.
    private static readonly string[] Derived =
    {
        nameof(UiState), nameof(StatusText), nameof(StatusTone),
        nameof(StatusGlyph), nameof(HasStatusGlyph), nameof(ShowStatusBadge),
        nameof(IsWorking), nameof(StateDetail), nameof(AppliedText),
        nameof(PrimaryText), nameof(PrimaryCommand),
        nameof(SecondaryText), nameof(SecondaryCommand), nameof(ShowPrimary),
        nameof(ShowSecondary), nameof(ShowNoAction), nameof(NoActionText),
        nameof(PrimaryIsDanger), nameof(IsLocked), nameof(IsActive),
        nameof(IsDrifted), nameof(IsBusy), nameof(CanEditOptions),
        nameof(PlanText), nameof(PlanTone), nameof(ShowPlanBadge), nameof(ShowPlanNote),
        nameof(PlanNote), nameof(CompatText), nameof(CompatTone),
        nameof(ShowCompatInRow), nameof(Requirements), nameof(HasRequirements),
        nameof(RestartText),
        nameof(ShowChanges), nameof(ShowLockedChanges), nameof(LockedChangesText),
        nameof(CanApplyBios), nameof(CanRestoreBios), nameof(BiosSteps),
        nameof(ChangesNowHeader),
    };

    /// <summary>
    /// Definition ids that get card-specific handling: the cleanup confirmations, the game list
    /// requirement, live display plans, the DNS speed test and the Resizable BAR BIOS step.
    /// </summary>
    private const int CleanupId = 2;
    private const int GamePriorityId = 3;
    private const int RefreshRateId = 11;
    private const int DnsAutoId = 21;
    private const int RebarId = 28;

    /// <summary>
    /// The page gives access to the shell, its services, the game list and the page-wide counts;
    /// nearly every behaviour on the card goes through it.
    /// </summary>
    private readonly OptimizeViewModel _page;

    // ---- Apply/Revert state ----
    private Operation _operation;
    /// <summary>
    /// Backing field of Result, just as _operation backs Op; assign through those properties,
    /// because only their setters raise the notification that refreshes the derived state.
    /// </summary>
    private Outcome _outcome;
    /// <summary>
    /// Firmware identity stored at the last successful BIOS export; stays null until a read
    /// succeeds, and ApplyBiosAsync refuses to write when the identity read now differs from it.
    /// </summary>
    private FirmwareIdentity? _biosIdentity;

    /// <summary>True when this machine's BIOS can't be written; the card then only gives advice.</summary>
    private bool _biosAdviceOnly;

    /// <summary>
    /// Engine, Main and Config are looked up through the page on each access rather than cached, so
    /// every evaluation of the state sees the current remote configuration.
    /// </summary>
    private TweakEngine Engine => _page.Shell.Services.Engine;
    private MainViewModel Main => _page.Shell.Main;
    private RemoteConfig Config => _page.Shell.Services.Config.Current;

    /// <summary>Paused remotely, for all optimizations or for this one.</summary>
    public bool IsRemotelyPaused => Config.ApplyingPaused || Config.IsDisabled(Definition.Id);

    /// <summary>One restore point a session, before whichever optimization runs first.</summary>
    private static bool _restorePointDone;

    public TweakDefinition Definition { get; }

    /// <summary>
    /// One view model per definition option, in definition order, fixed at construction; RunAsync
    /// reads the first one as the cleanup level on the cleanup card.
    /// </summary>
    public IReadOnlyList<OptionViewModel> Options { get; }

    // ---- State ----
    [ObservableProperty]
    public partial bool IsOwned { get; set; }

    [ObservableProperty]
    public partial TweakState State { get; set; }

    [ObservableProperty]
    public partial DateTimeOffset? AppliedAt { get; set; }

    /// <summary>
    /// Both values come from the engine status; UiState treats the restart flag as pending only
    /// when AppliedAt is later than the last boot.
    /// </summary>
    [ObservableProperty]
    public partial bool AppliedNeedsRestart { get; set; }

    /// <summary>
    /// Null until the first check finishes, which CompatText shows as still checking; a check that
    /// throws becomes Unknown instead.
    /// </summary>
    [ObservableProperty]
    public partial Compatibility? Compatibility { get; set; }

    /// <summary>Options were changed after this tweak was applied; applying again is needed.</summary>
    [ObservableProperty]
    public partial bool OptionsDirty { get; set; }

    /// <summary>The game list changed after this was applied.</summary>
    [ObservableProperty]
    public partial bool GameListChanged { get; set; }

    /// <summary>Last revert needs a restart to finish.</summary>
    [ObservableProperty]
    public partial bool RevertNeedsRestart { get; set; }

    /// <summary>The BIOS advisor has examined this machine at least once this run.</summary>
    [ObservableProperty]
    public partial bool HasScanned { get; set; }

    /// <summary>True while the exact changes are being loaded.</summary>
    [ObservableProperty]
    public partial bool IsLoadingChanges { get; set; }

    /// <summary>One-line result of the last attempt, shown in the detail panel. Cleared on each new attempt.</summary>
    [ObservableProperty]
    public partial string? LastResult { get; set; }

    /// <summary>
    /// Set only by a successful one-shot run; the idle detail text shows its local time next to
    /// LastResult.
    /// </summary>
    [ObservableProperty]
    public partial DateTimeOffset? LastRunAt { get; set; }

    /// <summary>
    /// LoadChangesAsync fills this flag and PlannedChangeCount even for locked cards, so the locked
    /// text and the restart row can describe the plan without showing any values.
    /// </summary>
    [ObservableProperty]
    public partial bool PlanNeedsRestart { get; set; }

    [ObservableProperty]
    public partial int PlannedChangeCount { get; set; }

    /// <summary>True for the DNS card, which picks the fastest provider by measuring it.</summary>
    public bool IsDns => Definition.Id == DnsAutoId;

    /// <summary>
    /// Raised from the DnsScan collection event in the constructor, because it is not in Derived.
    /// </summary>
    public bool HasDnsScan => DnsScan.Count > 0;

    [ObservableProperty]
    public partial bool IsDnsScanning { get; set; }

    [ObservableProperty]
    public partial string? DnsScanStatus { get; set; }

    /// <summary>True for the refresh-rate card, which shows the live state of each display.</summary>
    public bool IsRefreshRate => Definition.Id == RefreshRateId;

    /// <summary>What's live on each display, asked of the OS rather than remembered. Loaded with the details.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<RefreshPlan> DisplayPlans { get; set; } = [];

    /// <summary>
    /// Text built by RefreshPlan.Summarize from DisplayPlans on each details load of the
    /// refresh-rate card.
    /// </summary>
    [ObservableProperty]
    public partial string? DisplaySummary { get; set; }

    /// <summary>
    /// Builds the options from saved settings and then wires every notification that keeps computed
    /// properties current.
    /// </summary>
    public TweakCardViewModel(OptimizeViewModel page, TweakDefinition definition)
    {
        _page = page;
        Definition = definition;

        // Restore anything the person set on a previous run. A new option added
        // since then falls back to its default instead of being lost.
        var saved = page.Shell.Services.Settings.TweakOptions.GetValueOrDefault(definition.Id) ?? [];
        // Each option starts from its saved value when there is one, else from its definition
        // default; OptionViewModel is handed this card.
        Options = definition.Options
            .Select(o => new OptionViewModel(this, o, saved.GetValueOrDefault(o.Key) ?? o.Default))
            .ToList();

        // No name in Derived appears in Inputs, so raising them here never re-enters this branch;
        // a new computed property must be added to Derived and a new stored input to Inputs, or
        // bindings go stale.
        PropertyChanged += (_, e) =>
        {
            if (Inputs.Contains(e.PropertyName))
            {
                foreach (var p in Derived) OnPropertyChanged(p);
            }
        };
        // Derived does not include HasChanges, and StateDetail reads the changes.
        Changes.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(StateDetail));
        };
        // HasFindings and HasDnsScan are not in Derived, so their collections raise them directly.
        Findings.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasFindings));
        DnsScan.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasDnsScan));
    }

    /// <summary>Raises every derived state property.</summary>
    internal void RaiseState()
    {
        // Used after BIOS rows or the firmware journal change; those are not observable properties
        // of this card, so the Inputs handler cannot notice them.
        foreach (var p in Derived) OnPropertyChanged(p);
    }

    /// <summary>
    /// IsDnsScanning is not in Inputs, and StateDetail is the only derived value that reads it, so
    /// only StateDetail is raised.
    /// </summary>
    partial void OnIsDnsScanningChanged(bool value) => OnPropertyChanged(nameof(StateDetail));

    /// <summary>
    /// For an active DNS card the preview comes from the engine's before-and-after row, so its
    /// current column is labelled as the earlier value.
    /// </summary>
    public string ChangesNowHeader => IsDns && IsActive ? "BEFORE" : "NOW";

    /// <summary>
    /// The setter raises on every assignment, even of an unchanged value, and Op is in Inputs, so
    /// each assignment refreshes every derived property.
    /// </summary>
    private Operation Op
    {
        get => _operation;
        set
        {
            _operation = value;
            OnPropertyChanged(nameof(Op));
        }
    }

    /// <summary>
    /// Same pattern as Op: each assignment raises Result, which is also in Inputs.
    /// </summary>
    private Outcome Result
    {
        get => _outcome;
        set
        {
            _outcome = value;
            OnPropertyChanged(nameof(Result));
        }
    }

    // ---- Presentation ----
    public string Title => Definition.Title;
    public string Summary => Definition.Summary;
    /// <summary>
    /// Free status comes from Plan by definition id, not from ownership; a free card can still be
    /// locked or owned.
    /// </summary>
    public bool IsFree => Plan.IsFree(Definition.Id);
    private bool IsPremiumUser => _page.Shell.IsPremium;
    private string PriceText => _page.Shell.PriceText;

    public bool IsCaution => Definition.Risk == TweakRisk.Caution;

    public bool IsToggle => Definition.Kind == TweakKind.Toggle;

    public bool IsOneShot => Definition.Kind == TweakKind.OneShot;

    public bool IsAdvisor => Definition.Kind == TweakKind.Advisor;

    public bool HasOptions => Options.Count > 0;

    public bool UsesGames => Definition.Id == GamePriorityId;

    public bool HasRequiresClosed => Definition.RequiresClosed.Count > 0;

    /// <summary>
    /// Distinct runs after the names are mapped to friendly names, so two process names with one
    /// display name appear once.
    /// </summary>
    public string RequiresClosedText =>
        "Close first: " + string.Join(", ", Definition.RequiresClosed.Select(FriendlyProcess).Distinct());

    public bool IsLocked => !IsOwned;

    /// <summary>
    /// Anything but Off counts as active, so a drifted tweak still offers its turn-off and restore
    /// paths.
    /// </summary>
    public bool IsActive => State != TweakState.Off;

    public bool IsDrifted => State == TweakState.Drifted;

    public bool IsBusy => Op != Operation.None;

    public bool HasFindings => Findings.Count > 0;

    public bool HasChanges => Changes.Count > 0;

    /// <summary>
    /// Advisor cards have no change preview; owned cards show the exact values, and locked ones get
    /// the count text instead.
    /// </summary>
    public bool ShowChanges => !IsAdvisor && IsOwned;

    public bool ShowLockedChanges => !IsAdvisor && IsLocked;

    /// <summary>
    /// Example: a locked toggle with PlannedChangeCount 3 reads "Changes 3 settings on this PC…",
    /// and a one-shot with 1 reads "Cleans 1 location on this PC…".
    /// </summary>
    public string LockedChangesText
    {
        get
        {
            var count = PlannedChangeCount;
            if (count == 0) return "The exact before-and-after values for this PC appear once it's unlocked.";
            var noun = IsOneShot
                ? (count == 1 ? "location" : "locations")
                : (count == 1 ? "setting" : "settings");
            return $"{(IsOneShot ? "Cleans" : "Changes")} {count} {noun} on this PC. The exact before-and-after values appear once it's unlocked.";
        }
    }

    /// <summary>
    /// Options are frozen while any command runs, so the option values a command captured cannot
    /// change underneath it.
    /// </summary>
    public bool CanEditOptions => IsOwned && !IsBusy;

    /// <summary>
    /// Cases are checked in priority order, and the first match wins. Example: an owned toggle that
    /// is On but whose last attempt was Partial shows Partial rather than Enabled, and a paused
    /// card shows Unavailable even when it is On.
    /// </summary>
    public TweakUiState UiState
    {
        get
        {
            switch (Op)
            {
                // A running command outranks everything else, so the card always shows progress;
                // Run and Scan share the Applying state and differ only in their texts.
                case Operation.Apply: case Operation.Run: case Operation.Scan:
                    return TweakUiState.Applying;
                case Operation.Revert:
                    return TweakUiState.Reverting;
            }
            // Ownership and remote pause come before the last outcome, and the outcome comes
            // before the observed system state, so a failed attempt stays visible until the next
            // one clears Result.
            if (!IsOwned) return TweakUiState.Locked;
            if (IsRemotelyPaused) return TweakUiState.Unavailable;
            if (Result == Outcome.Partial) return TweakUiState.Partial;
            if (Result == Outcome.Failed) return TweakUiState.Failed;

            // Advisor cards stop here and never reach the toggle states below; their text, tone
            // and buttons come from BiosStepNow instead.
            if (IsAdvisor) return TweakUiState.Manual;
            // Drift is checked before On, so a setting changed back by the system asks for a
            // reapply.
            if (State == TweakState.Drifted) return TweakUiState.NeedsReapply;
            if (State == TweakState.On)
            {
                // A restart note only means something if the apply happened since
                // the last boot.
                var restartPending = AppliedNeedsRestart
                    && AppliedAt is { } appliedAt
                    && appliedAt > BootClock.Kernel;
                // Example: applied with a restart flag after the current boot gives
                // RestartRequired; once the machine has rebooted later than AppliedAt, the same
                // values give Enabled.
                return restartPending ? TweakUiState.RestartRequired : TweakUiState.Enabled;
            }

            // A pending revert restart only counts while the tweak is off; an active tweak has
            // already returned above.
            if (RevertNeedsRestart) return TweakUiState.RestartRequired;
            // Compatibility only matters for inactive cards, so a tweak that is on never shows
            // Unsupported or AlreadyOptimal.
            if (Compatibility?.Level == SupportLevel.Unsupported) return TweakUiState.Unsupported;
            if (Compatibility?.Level == SupportLevel.AlreadyOptimal) return TweakUiState.AlreadyOptimal;
            if (Compatibility?.Level == SupportLevel.NeedsSetup) return TweakUiState.NeedsSetup;
            // Missing administrator rights are the last check before the card counts as plainly
            // available.
            if (_page.NeedsAdmin) return TweakUiState.NeedsAdmin;
            return TweakUiState.Available;
        }
    }

    /// <summary>
    /// The fallback arm covers Available: toggles read Off and one-shot cards read Ready; an
    /// advisor that has not been read yet falls to the last BIOS arm.
    /// </summary>
    public string StatusText => UiState switch
    {
        TweakUiState.Locked => "Premium",
        TweakUiState.Applying => Op switch
        {
            Operation.Run => "Running…",
            Operation.Scan => "Scanning…",
            _ => "Applying…"
        },
        TweakUiState.Reverting => "Reverting…",
        TweakUiState.Enabled => "On",
        TweakUiState.NeedsReapply => "Changed by Windows",
        TweakUiState.RestartRequired => "Restart required",
        TweakUiState.Unsupported => "Not available",
        TweakUiState.AlreadyOptimal => "Already at max",
        TweakUiState.NeedsSetup => "Needs setup",
        TweakUiState.NeedsAdmin => "Needs admin",
        TweakUiState.Failed => "Failed",
        TweakUiState.Partial => "Partly applied",
        TweakUiState.Manual => BiosStepNow switch
        {
            BiosStep.Choose => "Ready to apply",
            BiosStep.Restart => "Restart required",
            BiosStep.Done => "Optimized",
            BiosStep.AdviceOnly => "Advice only",
            _ => "Not read yet"
        },
        TweakUiState.Unavailable => "Paused",
        _ => IsToggle ? "Off" : "Ready"
    };

    /// <summary>
    /// The guarded Manual arm has to come before the plain Manual arm, because a switch expression
    /// takes the first arm that matches.
    /// </summary>
    public Tone StatusTone => UiState switch
    {
        TweakUiState.Enabled or TweakUiState.AlreadyOptimal => Tone.Success,
        TweakUiState.Applying or TweakUiState.Reverting => Tone.Accent,
        TweakUiState.NeedsReapply or TweakUiState.NeedsSetup or
            TweakUiState.NeedsAdmin or TweakUiState.Partial or
            TweakUiState.Unavailable => Tone.Warning,
        TweakUiState.Failed => Tone.Danger,
        TweakUiState.Manual when BiosStepNow == BiosStep.Done => Tone.Success,
        TweakUiState.RestartRequired or TweakUiState.Manual => Tone.Info,
        _ => Tone.Neutral
    };

    /// <summary>
    /// States without an icon give an empty string, which HasStatusGlyph turns into a hidden icon.
    /// </summary>
    public string StatusGlyph => UiState switch
    {
        TweakUiState.Locked => "\uE72E",
        TweakUiState.Enabled or TweakUiState.AlreadyOptimal => "\uE73E",
        TweakUiState.NeedsReapply or TweakUiState.NeedsSetup or TweakUiState.Partial => "\uE7BA",
        TweakUiState.Failed => "\uE783",
        TweakUiState.RestartRequired => "\uE72C",
        TweakUiState.Unsupported => "\uEA39",
        TweakUiState.NeedsAdmin => "\uE7EF",
        TweakUiState.Manual => "\uE946",
        _ => ""
    };

    public bool HasStatusGlyph => StatusGlyph.Length > 0;

    /// <summary>
    /// Locked and Available cards show no badge; every other state does.
    /// </summary>
    public bool ShowStatusBadge => UiState is not (TweakUiState.Locked or TweakUiState.Available);

    public bool IsWorking => UiState is TweakUiState.Applying or TweakUiState.Reverting;

    /// <summary>
    /// Follows the UiState cases with a longer explanation; a new UiState value falls to the
    /// default branch unless a case is added here.
    /// </summary>
    public string StateDetail
    {
        get
        {
            switch (UiState)
            {
                case TweakUiState.Locked:
                    return "Part of Premium. One " + PriceText + " payment unlocks this and every other optimization on your account, for good.";
                case TweakUiState.Applying:
                    // Run and Scan are checked before the DNS flag, because the DNS speed test
                    // runs inside an Apply.
                    if (Op == Operation.Run) return "Running now. You can keep using Obderel.";
                    if (Op == Operation.Scan) return "Reading firmware and hardware details from Windows…";
                    if (IsDnsScanning) return "Timing real DNS lookups to each provider from your connection. Nothing changes until the test finishes.";
                    return "Saving your current settings, applying changes, then checking each one took effect…";
                case TweakUiState.Reverting:
                    return "Restoring the values Obderel saved before applying…";
                case TweakUiState.Enabled:
                    // OptionsDirty is checked before GameListChanged, the same order PrimaryText
                    // uses, so the text and the button always agree.
                    if (OptionsDirty) return "On, with different options than you've now selected. Apply to switch.";
                    if (GameListChanged) return "On, but your game list has changed since. Update it to cover the games you've added or removed.";
                    return AppliedText ?? "On and verified.";
                case TweakUiState.NeedsReapply:
                    return "Obderel applied this, but some settings were changed back since (usually by a Windows or driver update).";
                case TweakUiState.RestartRequired:
                    // RestartRequired covers both a pending apply and a pending revert; IsActive
                    // tells them apart.
                    return IsActive ? "Applied and verified. Windows only picks these settings up after a restart." : "Reverted. Restart to finish restoring the original behavior.";
                case TweakUiState.Unsupported:
                    return Compatibility?.Summary ?? "Doesn't apply to this PC.";
                case TweakUiState.AlreadyOptimal:
                    return (Compatibility?.Summary ?? "Already at its best on this PC") + ". Nothing to change; Obderel checks again whenever you open this.";
                case TweakUiState.NeedsSetup:
                    return UsesGames
                        ? "Add the games you play so Obderel knows which programs to prioritize."
                        : (Compatibility?.Summary ?? "Needs setup.");
                case TweakUiState.NeedsAdmin:
                    return "Obderel is running without administrator rights, so changes would only be simulated. Restart it as administrator to apply them.";
                case TweakUiState.Failed:
                    return LastResult ?? "The last attempt didn't complete. Nothing was left half-applied.";
                case TweakUiState.Partial:
                    return LastResult ?? "Some settings couldn't be applied or restored.";
                case TweakUiState.Manual:
                    // Example: with 1 ticked row the step reads "check the 1 ticked setting
                    // below", and with 3 it reads "check the 3 ticked settings below".
                    return BiosStepNow switch
                    {
                        BiosStep.Choose => SelectedBiosCount > 0
                            ? $"Step 2 of 3: check the {SelectedBiosCount} ticked setting{(SelectedBiosCount == 1 ? "" : "s")} below, then apply. Your current BIOS is saved first."
                            : "Step 2 of 3: tick the settings you want below, then apply them.",
                        BiosStep.Restart => "Step 3 of 3: restart to finish. The BIOS picks up the new settings when the PC starts.",
                        BiosStep.Done => $"Your BIOS is optimized. {ActiveBiosChanges} setting{(ActiveBiosChanges == 1 ? "" : "s")} changed by Obderel {(ActiveBiosChanges == 1 ? "is" : "are")} in effect.",
                        BiosStep.AdviceOnly => BiosSummary ?? "Obderel can't change this PC's BIOS. The findings below say what to change in BIOS setup.",
                        _ => ActiveBiosChanges > 0
                            ? $"Obderel has changed {ActiveBiosChanges} BIOS setting{(ActiveBiosChanges == 1 ? "" : "s")} on this PC. Read your BIOS to check where everything stands."
                            : "Step 1 of 3: read your BIOS. Obderel lists what it can optimize on this PC; nothing changes yet."
                    };
                case TweakUiState.Unavailable:
                    // A notice from the remote config replaces both built-in texts when present.
                    return Config.Notice
                        ?? (Config.ApplyingPaused
                        ? "Obderel has paused applying changes for now. You can still browse everything and turn off anything that's on."
                        : "Obderel has paused this optimization while we sort out an issue. You can still turn it off if it's on.");
                default:
                    // Reached for Available; one-shot cards show their last run time in h:mm tt
                    // form, followed by LastResult, which may be empty.
                    if (!IsToggle)
                    {
                        return LastRunAt is { } ranAt
                            ? $"Last run {ranAt.LocalDateTime:h:mm tt}. {LastResult}"
                            : "Ready to run whenever you need it.";
                    }
                    return AllAlreadySet
                        ? "This PC already has these settings. Turning it on keeps them that way and lets Obderel undo them later."
                        : "Review the exact changes below, then turn it on. You can turn it off again at any time.";
            }
        }
    }

    /// <summary>
    /// An empty preview never counts as already set, so a card whose preview failed to load gets
    /// the ordinary review text.
    /// </summary>
    private bool AllAlreadySet => IsToggle && Changes.Count > 0 && Changes.All(c => c.AlreadyApplied);

    /// <summary>
    /// Example: total 5 and already 2 gives "Applied and verified: 3 settings changed, 2 were
    /// already set."; total 0 happens when the preview was empty or the card is not a plain toggle.
    /// </summary>
    private static string AppliedMessage(int total, int already, bool needsRestart)
    {
        var restart = needsRestart ? " Restart Windows to finish." : "";
        if (total == 0) return "Applied and verified." + restart;
        if (already == total) return "Already set on this PC. Obderel will keep it that way." + restart;
        var changed = total - already;
        var changedText = $"{changed} setting{(changed == 1 ? "" : "s")} changed";
        if (already != 0)
            return $"Applied and verified: {changedText}, {already} {(already == 1 ? "was" : "were")} already set.{restart}";
        return "Applied and verified: " + changedText + "." + restart;
    }

    /// <summary>
    /// Null when the tweak is off or has no apply time, which lets StateDetail fall back to its own
    /// text.
    /// </summary>
    public string? AppliedText => State != TweakState.Off && AppliedAt is { } at
        ? $"Applied {at.LocalDateTime:MMM d, h:mm tt} and verified."
        : null;

    /// <summary>
    /// A null label hides the button through ShowPrimary; an Enabled card with nothing pending has
    /// no primary action.
    /// </summary>
    public string? PrimaryText => UiState switch
    {
        TweakUiState.Locked => "Unlock with Premium",
        TweakUiState.Available => IsToggle ? "Turn on" : "Run now",
        TweakUiState.Enabled =>
            OptionsDirty ? "Apply new options" :
            GameListChanged ? "Update for my games" : null,
        TweakUiState.NeedsReapply => "Reapply",
        TweakUiState.RestartRequired => _page.Shell.IsSandbox ? null : "Restart now",
        TweakUiState.NeedsSetup => "Add a game",
        TweakUiState.NeedsAdmin => "Restart as administrator",
        TweakUiState.Failed => "Try again",
        TweakUiState.Partial => IsActive ? "Restore original" : "Try again",
        TweakUiState.Manual => BiosStepNow switch
        {
            BiosStep.Choose => SelectedBiosCount > 0 ? ApplyBiosText : null,
            BiosStep.Restart => _page.Shell.IsSandbox ? null : "Restart now",
            BiosStep.Done or BiosStep.AdviceOnly => "Read again",
            _ => "Read my BIOS"
        },
        _ => null
    };

    /// <summary>
    /// Must stay case by case in step with PrimaryText; a command whose label is null stays hidden,
    /// as with RestartRequired in a sandbox session.
    /// </summary>
    public ICommand? PrimaryCommand => UiState switch
    {
        TweakUiState.Locked => UnlockCommand,
        TweakUiState.Available => IsToggle ? ApplyCommand : RunCommand,
        TweakUiState.Enabled or TweakUiState.NeedsReapply => ApplyCommand,
        TweakUiState.RestartRequired => _page.Shell.RestartNowCommand,
        TweakUiState.NeedsSetup => _page.AddGameCommand,
        TweakUiState.NeedsAdmin => _page.Shell.RelaunchAsAdminCommand,
        TweakUiState.Failed => IsToggle ? ApplyCommand : RunCommand,
        TweakUiState.Partial => IsActive ? RevertCommand : ApplyCommand,
        TweakUiState.Manual => BiosStepNow switch
        {
            BiosStep.Choose => ApplyBiosCommand,
            BiosStep.Restart => _page.Shell.RestartNowCommand,
            _ => CheckBiosCommand
        },
        _ => null
    };

    /// <summary>The BIOS card offers to restore when Obderel's BIOS changes are still in effect.</summary>
    bool OffersBiosRestore => IsAdvisor
        && ActiveBiosChanges > 0
        && UiState is TweakUiState.Locked or TweakUiState.Manual or TweakUiState.Unavailable;

    /// <summary>
    /// The BIOS restore offer takes precedence over every other secondary label.
    /// </summary>
    public string? SecondaryText
    {
        get
        {
            if (OffersBiosRestore) return "Restore BIOS settings";
            // Each when guard covers its whole arm, so Enabled and RestartRequired both need
            // IsActive; a restart that is pending after a revert gets no Turn off button.
            return UiState switch
            {
                TweakUiState.Locked => "Compare plans",
                TweakUiState.Enabled or TweakUiState.RestartRequired when IsActive => "Turn off",
                TweakUiState.NeedsReapply => "Restore original",
                TweakUiState.NeedsAdmin when IsToggle => "Simulate",
                TweakUiState.Failed when IsActive => "Restore original",
                TweakUiState.Unavailable when IsActive => "Turn off",
                _ => null
            };
        }
    }

    /// <summary>
    /// Keyed on SecondaryText, so a command exists only when a label does; the restore check comes
    /// first to match the order in SecondaryText, and apart from Simulate, which applies, every
    /// remaining label reverts.
    /// </summary>
    public ICommand? SecondaryCommand => SecondaryText switch
    {
        null => null,
        _ when OffersBiosRestore => RestoreBiosCommand,
        _ when UiState == TweakUiState.Locked => _page.Shell.ShowPremiumCommand,
        _ => UiState == TweakUiState.NeedsAdmin ? ApplyCommand : RevertCommand
    };

    public bool ShowPrimary => PrimaryText is not null;
    public bool ShowSecondary => SecondaryText is not null;
    /// <summary>
    /// Hidden while working, so the progress state replaces the placeholder text.
    /// </summary>
    public bool ShowNoAction => !ShowPrimary && !ShowSecondary && !IsWorking;

    public string NoActionText => UiState switch
    {
        TweakUiState.Unsupported => "Not available on this PC",
        TweakUiState.AlreadyOptimal => "Nothing to change on this PC",
        TweakUiState.RestartRequired => "Restart Windows to finish",
        TweakUiState.Unavailable => "Paused by Obderel",
        TweakUiState.Manual => "Tick a setting to apply",
        _ => ""
    };

    /// <summary>Restoring is the destructive direction once Partial has *some* change in place.</summary>
    public bool PrimaryIsDanger => UiState == TweakUiState.Partial && IsActive;

    // ---- Identity ----
    public string CategoryText => Definition.Category switch
    {
        TweakCategory.Fps => "FPS",
        TweakCategory.InputDelay => "Input delay",
        TweakCategory.Network => "Network",
        TweakCategory.Bios => "BIOS",
        _ => "Games"
    };

    public string CategoryGlyph => Definition.Category switch
    {
        TweakCategory.Fps => "\uEC4A",
        TweakCategory.InputDelay => "\uE962",
        TweakCategory.Network => "\uE774",
        TweakCategory.Bios => "\uE950",
        _ => "\uE7FC"
    };

    public string KindText => Definition.Kind switch
    {
        TweakKind.OneShot => "One-time action",
        TweakKind.Advisor => "Guided check",
        _ => "On / off"
    };

    // ---- Plan ----
    public string? PlanText => IsLocked ? "Premium"
        : IsPremiumUser ? null
        : IsFree ? "Free" : "Unlocked";

    /// <summary>
    /// Not gated on IsPremiumUser; the badge is hidden for premium users because PlanText is null
    /// for them.
    /// </summary>
    public Tone PlanTone => IsLocked ? Tone.Accent
        : IsFree ? Tone.Success : Tone.Neutral;

    public bool ShowPlanBadge => PlanText is not null;

    /// <summary>
    /// ShowFreeTag and ShowPlanLink are raised only through PlanDerived, not through Derived.
    /// </summary>
    public bool ShowFreeTag => IsFree && !IsPremiumUser;

    public bool ShowPlanNote => !IsPremiumUser && (IsLocked || IsFree);

    /// <summary>
    /// Example: with 30 optimizations of which 5 are free, an owned free card reads "25 more in
    /// Premium".
    /// </summary>
    public string PlanNote => IsLocked
        ? $"{PriceText} once · all {_page.TotalCount} included"
        : $"{_page.TotalCount - _page.FreeCount} more in Premium";

    public bool ShowPlanLink => !IsPremiumUser && IsFree;

    /// <summary>Called when the plan changes without the card's own state changing.</summary>
    internal void RaisePlan()
    {
        // Raises only the plan-dependent names, so a purchase or sign-in refreshes the badges
        // without recomputing the whole state.
        foreach (var p in PlanDerived) OnPropertyChanged(p);
    }

    public string SafetyText => IsCaution ? "Has trade-offs" : "Low risk";

    public Tone SafetyTone => IsCaution ? Tone.Warning : Tone.Neutral;

    /// <summary>
    /// A null level means no check has finished yet; Unknown means the check threw, and it is then
    /// left to the apply.
    /// </summary>
    public string CompatText => Compatibility?.Level switch
    {
        SupportLevel.Supported => "Compatible",
        SupportLevel.Partial => "Partly compatible",
        SupportLevel.Unsupported => "Not compatible",
        SupportLevel.NeedsSetup => "Needs setup",
        SupportLevel.AlreadyOptimal => "Already at max",
        SupportLevel.Unknown => "Checked on apply",
        _ => "Checking…"
    };

    public Tone CompatTone => Compatibility?.Level switch
    {
        SupportLevel.Supported or SupportLevel.AlreadyOptimal => Tone.Success,
        SupportLevel.Partial or SupportLevel.NeedsSetup => Tone.Warning,
        SupportLevel.Unsupported => Tone.Danger,
        _ => Tone.Neutral
    };

    /// <summary>Only the cautionary compatibility outcomes earn a spot in the meta row.</summary>
    public bool ShowCompatInRow => Compatibility?.Level is
        SupportLevel.Partial or SupportLevel.Unsupported or SupportLevel.NeedsSetup;

    /// <summary>
    /// Empty when the check has not finished or listed no requirements.
    /// </summary>
    public IReadOnlyList<Requirement> Requirements =>
        Compatibility?.Requirements ?? [];

    public bool HasRequirements => Requirements.Count > 0;

    // ---- Detail content ----
    public string ImpactText => IsCaution
        ? (Definition.TradeOff ?? "")
        : IsAdvisor
            ? "Settings you apply trade idle power and temperature for responsiveness. Obderel saves your BIOS first and can put every value back."
            : "No known downsides for gaming PCs. Results vary by hardware; measure in the games you play.";


    /// <summary>
    /// Advisor cards always need a restart; for the others the answer comes from the actions built
    /// by LoadChangesAsync.
    /// </summary>
    public string RestartText => IsAdvisor
        ? "Yes, BIOS settings apply after a restart"
        : PlanNeedsRestart
            ? "Yes, Windows applies these after a restart"
            : "No";

    public string ReversibilityText => Definition.Kind switch
    {
        TweakKind.OneShot => "One-time. Deleted files can't be brought back; Windows and your games recreate caches as needed.",
        TweakKind.Advisor => "Fully reversible. Obderel saves your BIOS before writing, and \"Restore BIOS settings\" puts every value back. If the PC won't start, choose Load Optimized Defaults in BIOS setup.",
        _ => "Fully reversible. Obderel saves the original value of every setting it touches and restores them exactly when you turn it off."
    };

    public string ChangesHeading => IsOneShot ? "What gets cleaned" : "Exact changes";

    /// <summary>
    /// LoadChangesAsync replaces the contents as a whole; ApplyAsync counts these rows before
    /// applying and RunAsync sums their sizes, so both rely on the preview having loaded.
    /// </summary>
    public ObservableCollection<ChangePreview> Changes { get; } = new();
    public ObservableCollection<BiosFinding> Findings { get; } = new();
    public ObservableCollection<DnsScanRowViewModel> DnsScan { get; } = new();
    /// <summary>
    /// Rebuilt by ShowBiosReview, which also subscribes to each row's selection changes.
    /// </summary>
    public ObservableCollection<BiosSettingRowViewModel> BiosRows { get; } = new();

    /// <summary>
    /// Builds a new dictionary on each call, so a caller can add keys, as ApplyAsync does for the
    /// DNS provider, without touching the saved settings.
    /// </summary>
    private Dictionary<string, string> SelectedOptions() =>
        Options.ToDictionary(o => o.Option.Key, o => o.Selected);

    /// <summary>
    /// Persists the new selection at once, then refreshes the preview and the compatibility for it.
    /// </summary>
    internal void OnOptionsChanged()
    {
        var settings = _page.Shell.Services.Settings;
        settings.TweakOptions[Definition.Id] = SelectedOptions();
        settings.Save();
        // Only an active tweak can be out of date; changing the options of an inactive one just
        // changes its preview.
        OptionsDirty = IsActive;
        // Neither task is awaited; both catch their own exceptions and record them on the card.
        _ = LoadChangesAsync();
        _ = RefreshCompatibilityAsync();
    }

    public async Task RefreshStatusAsync()
    {
        if (!IsToggle)
        {
            // One-shot and advisor cards keep no persistent state, so they always read as Off.
            State = TweakState.Off;
            return;
        }
        var status = await Engine.GetStatusAsync(Definition);
        AppliedAt = status.AppliedAt;
        AppliedNeedsRestart = status.NeedsRestart;
        GameListChanged = status.GameListChanged;
        // State is assigned last, so the final derived refresh sees the new apply time, restart
        // flag and game-list flag together.
        State = status.State;
    }

    public async Task RefreshCompatibilityAsync()
    {
        // Engine and options are captured on the calling thread, so the background check reads no
        // view-model state.
        var engine = Engine;
        var options = SelectedOptions();
        try
        {
            Compatibility = await Task.Run(() => CompatibilityCheck.Evaluate(Definition, engine, options));
        }
        catch (Exception e)
        {
            // A detection error becomes an Unknown level with one failed requirement carrying the
            // exception message, so the card shows "Checked on apply" instead of failing.
            Compatibility = new Compatibility(SupportLevel.Unknown, [new Requirement("Detection", false, e.Message)]);
        }
    }

    public async Task LoadDetailsAsync()
    {
        // Advisor cards have no change preview; their details come from the BIOS read.
        if (!IsAdvisor) await LoadChangesAsync();
    }

    private async Task LoadChangesAsync()
    {
        // Fills the plan counts, then replaces the preview; the loading flag is cleared in finally
        // on every path.
        IsLoadingChanges = true;
        try
        {
            IReadOnlyList<ChangePreview> changes;
            if (IsDns)
            {
                // The DNS card always plans a single change with no restart.
                PlanNeedsRestart = false;
                PlannedChangeCount = 1;
                // Locked cards get no preview values, but the counts above are still set for the
                // locked text.
                if (!IsOwned)
                {
                    changes = [];
                }
                else
                {
                    // The engine's before-and-after row is used when it has one.
                    var beforeAfter = await Engine.DnsBeforeAfterAsync(Definition.Id);
                    if (beforeAfter is not null)
                    {
                        changes = [beforeAfter];
                    }
                    else
                    {
                        // Otherwise the current static servers of each adapter are described off
                        // the UI thread, and the target names every benchmark provider.
                        var dns = Engine.System.Dns;
                        var current = await Task.Run(() => SetDnsServers.Describe(
                            dns.GetAdapters().Select(a => (a.Description, a.StaticServers))));
                        // Example: providers named A, B and C give "The fastest of A, B and C,
                        // tested live when you turn this on".
                        var names = DnsBenchmark.Providers.Select(p => p.Name).ToList();
                        changes =
                        [
                            new ChangePreview("DNS servers", current,
                                $"The fastest of {string.Join(", ", names.Slice(0, names.Count - 1))} and {names[names.Count - 1]}, tested live when you turn this on",
                                false)
                        ];
                    }
                }
            }
            else
            {
                var engine = Engine;
                var options = SelectedOptions();
                // Actions are built off the UI thread from the captured engine and options; their
                // count and restart flags feed the plan text even for locked cards.
                var actions = await Task.Run(() => engine.BuildActions(Definition, options).ToList());
                PlanNeedsRestart = actions.Any(a => a.NeedsRestart);
                PlannedChangeCount = actions.Count;
                // Only owned cards ask the engine for the exact before-and-after values.
                changes = IsOwned
                    ? await Engine.PreviewAsync(Definition, options, CancellationToken.None)
                    : [];
            }

            // The collection is cleared and refilled in place because it is a get-only bound
            // property; each change raises HasChanges and StateDetail.
            Changes.Clear();
            foreach (var change in changes) Changes.Add(change);

            // The refresh-rate card asks the engine for each display's live plan every time the
            // details load.
            if (IsRefreshRate)
            {
                DisplayPlans = await Engine.RefreshPlansAsync(Definition.Id);
                DisplaySummary = RefreshPlan.Summarize(DisplayPlans);
            }
        }
        catch (Exception e)
        {
            // LastResult is an input, so the error refreshes the card; it is shown where
            // StateDetail reads LastResult: Failed, Partial and the idle one-shot text.
            LastResult = e.Message;
        }
        finally
        {
            IsLoadingChanges = false;
        }
    }

    private bool BlockedByConfig()
    {
        // Returns false when nothing is paused; otherwise shows a toast that explains why and
        // blocks the action.
        if (!IsRemotelyPaused) return false;
        Main.Toast(Title, Config.ApplyingPaused
            ? "Obderel has paused applying changes for now. Try again later."
            : "Obderel has paused this optimization while we sort out an issue.", ToastKind.Info, false);
        return true;
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // BlockedByConfig is checked last, so its toast only appears for owned cards that are
        // idle.
        if (!IsOwned || IsBusy || BlockedByConfig()) return;

        // The game priority card cannot apply with an empty game list.
        if (UsesGames && _page.Games.Count == 0)
        {
            Main.Toast("Add your games first", "Game Performance Enhancer needs to know which games to prioritize.", ToastKind.Info, false);
            return;
        }

        // The trade-off dialog is shown only when turning the tweak on, so a reapply or an apply
        // of new options skips it.
        if (IsCaution && !IsActive && !await Main.ShowDialogAsync(new DialogViewModel
            {
                Title = "Turn on " + Title + "?",
                Message = Definition.TradeOff ?? "",
                ConfirmText = "Turn on",
                Note = "You can turn it off at any time to restore your original settings.",
                NoteTone = Tone.Info
            }))
            return;

        // Runs only when this definition offers the Memory integrity option and "off" is selected;
        // the conflicts are gathered off the UI thread and shown one paragraph each.
        if (Definition.Options.Contains(Catalog.MemoryIntegrity)
            && SelectedOptions().GetValueOrDefault(Catalog.MemoryIntegrity.Key) == "off")
        {
            var engine = Engine;
            var conflicts = await Task.Run(() => AntiCheatGuard.MemoryIntegrityConflicts(engine.System));
            if (conflicts.Count > 0 && !await Main.ShowDialogAsync(new DialogViewModel
                {
                    Title = "Turn off Memory integrity?",
                    Message = string.Join("\n\n", conflicts.Select(c => c.Name + ": " + c.Effect)),
                    ConfirmText = "Turn off anyway",
                    IsDestructive = true,
                    Note = "To keep it on, choose \"Keep on\" under Memory integrity and apply again.",
                    NoteTone = Tone.Warning
                }))
                return;
        }

        // Processes listed as blockers for the definition must be closed first; the toast uses
        // their friendly names.
        var blockers = Engine.RunningBlockers(Definition);
        if (blockers.Count > 0)
        {
            Main.Toast("Close the game first",
                string.Join(", ", blockers.Select(FriendlyProcess)) + " is running. Close it, then try again.",
                ToastKind.Error, false);
            return;
        }

        // Op is set only after every check and dialog, so a cancelled dialog leaves the card idle;
        // Result and LastResult are cleared so the previous outcome stops showing.
        Op = Operation.Apply;
        Result = Outcome.None;
        LastResult = null;
        RevertNeedsRestart = false;
        // Only plain toggles count their preview rows. Example: 5 rows with 2 already applied
        // gives previewed 5 and alreadySet 2, which AppliedMessage turns into "3 settings changed,
        // 2 were already set".
        var previewed = IsToggle && !IsDns ? Changes.Count : 0;
        var alreadySet = previewed > 0 ? Changes.Count(c => c.AlreadyApplied) : 0;
        var options = SelectedOptions();
        DnsScanRowViewModel? fastest = null;
        try
        {
            // The speed test runs first, and its winner goes into the local options copy only, not
            // into the saved settings.
            if (IsDns)
            {
                fastest = await ScanDnsAsync();
                if (fastest is null)
                {
                    // The early return still passes through finally, which clears Op and refreshes
                    // the page summary.
                    Result = Outcome.Failed;
                    LastResult = "None of the DNS providers answered from this network. A router, VPN or firewall may be blocking direct DNS lookups.";
                    Main.Toast("Couldn't apply " + Title, LastResult + " Nothing was changed.", ToastKind.Error, false);
                    return;
                }
                options["dns-provider"] = fastest.Name;
            }

            // The restore point comes before any change, including the BIOS step below.
            await MaybeCreateRestorePointAsync();
            // Read and write failures in the BIOS step end in toasts, so the engine apply below
            // still runs.
            if (Definition.Id == RebarId) await EnsureRebarBiosAsync();

            var result = await Engine.ApplyAsync(Definition, options, null, CancellationToken.None);
            // The status is reread so the outcome is judged on what the system reports, not only
            // on the engine's result.
            await RefreshStatusAsync();
            // Cleared even when the apply fails, since the last attempt used the options now
            // selected.
            OptionsDirty = false;

            if (!result.Success)
            {
                // A failed apply that left the tweak off is Failed, with nothing changed; if
                // anything remains in place it is Partial.
                Result = State == TweakState.Off ? Outcome.Failed : Outcome.Partial;
                LastResult = result.Error ?? "Unknown error.";
                Main.Toast("Couldn't apply " + Title,
                    Result == Outcome.Failed ? LastResult + " Nothing was changed." : LastResult,
                    ToastKind.Error, false);
            }
            else if (State != TweakState.On)
            {
                // The engine reported success, but the rechecked status is not On.
                Result = Outcome.Partial;
                LastResult = "Applied, but Windows didn't keep every setting. Reapply, or restore your original settings.";
                Main.Toast(Title + " partly applied", LastResult, ToastKind.Error, false);
            }
            else
            {
                // For a definition with a confirmation window the dialog cancels itself after
                // ConfirmSeconds; a cancel, whether by the user or by timeout, makes changeBack
                // true.
                var changeBack = Definition.ConfirmSeconds > 0 && !await Main.ShowDialogAsync(new DialogViewModel
                {
                    Title = "Keep this refresh rate?",
                    Message = $"Your display now runs at its highest refresh rate. If the picture looks right, keep it. If the screen stays black or flickers, wait and it changes back after {Definition.ConfirmSeconds} seconds.",
                    ConfirmText = "Keep",
                    CancelText = "Change back",
                    AutoCancelSeconds = Definition.ConfirmSeconds
                });

                if (changeBack)
                {
                    // Changing back is a full revert, followed by a fresh status read.
                    var undo = await Engine.RevertAsync(Definition, CancellationToken.None);
                    await RefreshStatusAsync();
                    if (undo.Success)
                    {
                        Main.Toast(Title, "Changed back to your previous display settings.", ToastKind.Info, false);
                    }
                    else
                    {
                        Result = Outcome.Partial;
                        LastResult = undo.Error ?? "Some settings couldn't be restored.";
                        Main.Toast("Couldn't change back " + Title, LastResult, ToastKind.Error, false);
                    }
                }
                else
                {
                    // Sound, telemetry outside the sandbox, the restart flag, the toast and the
                    // page sync happen only when the change is kept.
                    _page.Shell.Services.Sounds.Play("unlock");
                    if (!_page.Shell.IsSandbox)
                        _page.Shell.Services.Telemetry.OptimizationApplied(Definition.Id);
                    if (result.NeedsRestart)
                        _page.Shell.RestartPending = true;
                    // The toast is informational rather than a success when every previewed
                    // setting was already set.
                    Main.Toast(Title,
                        fastest is not null
                            ? $"Switched to {fastest.Name}, the fastest from your connection at {fastest.MedianMs:0} ms. Verified."
                            : AppliedMessage(previewed, alreadySet, result.NeedsRestart),
                        previewed > 0 && alreadySet == previewed ? ToastKind.Info : ToastKind.Success,
                        _page.Shell.IsSandbox);
                    // The page-wide enabled set is synced only after a kept apply.
                    await _page.SyncEnabledMaskAsync();
                }
            }

            // The preview is reloaded on every path that gets here, so its current column shows
            // the new state.
            await LoadChangesAsync();
        }
        finally
        {
            // Runs on every exit, including the early returns and exceptions from the awaits
            // above.
            Op = Operation.None;
            _page.RaiseSummary();
        }
    }

    /// <summary>
    /// Returns the fastest provider that answered, or null when none did or the test threw.
    /// </summary>
    private async Task<DnsScanRowViewModel?> ScanDnsAsync()
    {
        // Rows are rebuilt for each scan, one per benchmark provider in catalog order.
        DnsScan.Clear();
        foreach (var provider in DnsBenchmark.Providers)
            DnsScan.Add(new DnsScanRowViewModel(provider));

        IsDnsScanning = true;
        try
        {
            // Providers are measured one at a time, and the status line names the current one.
            for (var i = 0; i < DnsScan.Count; i++)
            {
                var row = DnsScan[i];
                row.Phase = DnsScanPhase.Testing;
                DnsScanStatus = $"Testing {row.Name} · {i + 1} of {DnsScan.Count}";
                var measure = Task.Run(() => DnsBenchmark.Measure(row.Provider, 5, CancellationToken.None));
                // Each row takes at least 550 ms, so fast results still show their testing phase;
                // an exception from the measurement surfaces here and is caught below.
                await Task.WhenAll(measure, Task.Delay(550));
                // A null median marks a provider that did not answer.
                row.Complete(measure.Result?.MedianMs);
            }

            // Providers without a median are excluded; MinBy keeps the first row on a tie.
            var winner = DnsScan.Where(r => r.MedianMs is not null).MinBy(r => r.MedianMs);
            if (winner is null)
            {
                DnsScanStatus = "No provider answered from this connection.";
                return null;
            }
            winner.IsWinner = true;
            DnsScanStatus = winner.Name + " answered fastest from your connection.";
            return winner;
        }
        catch (Exception e)
        {
            DnsScanStatus = "The speed test stopped: " + e.Message;
            return null;
        }
        finally
        {
            IsDnsScanning = false;
        }
    }

    /// <summary>
    /// Turns on the BIOS side of Resizable BAR when the machine has an Nvidia GPU and firmware that
    /// can be written; otherwise it returns without changing anything.
    /// </summary>
    private async Task EnsureRebarBiosAsync()
    {
        if (!Engine.System.Hardware.Gpus.Any(g => g.Vendor == GpuVendor.Nvidia)) return;

        // In a sandbox this shows a toast, and on unsupported firmware it sets BiosSummary; both
        // return null and skip the BIOS step.
        var identity = WritableFirmware();
        if (identity is null) return;

        var rebar = BiosSettings.All.First(s => s.Id == "rebar");
        AmisceScript export;
        try
        {
            // A failed export only tells the user to set the options in BIOS setup by hand; the
            // apply continues.
            export = AmisceScript.Parse((await _page.Shell.Services.FirmwareCli.ExportAsync(CancellationToken.None)).Script);
        }
        catch (Exception e)
        {
            Main.Toast("Couldn't read the BIOS for Resizable BAR",
                e.Message + " Turn on Above 4G Decoding and Re-Size BAR in BIOS setup yourself to get the gain.",
                ToastKind.Error, false);
            return;
        }

        // Reviews the single setting against the export; Single holds because exactly one setting
        // goes in.
        var review = FirmwareSafetyPolicy.Review([rebar], export, BiosContext.From(Engine.System.Hardware)).Single();
        // Already set, or not applicable to this hardware: nothing to do and no toast.
        if (review.State is BiosSettingState.AlreadySet or BiosSettingState.NotApplicable) return;
        if (review.State != BiosSettingState.Ready)
        {
            Main.Toast("Set Resizable BAR in BIOS",
                "Your BIOS doesn't expose Above 4G Decoding / Re-Size BAR in a form Obderel can change. Turn them on in BIOS setup for the full gain.",
                ToastKind.Info, false);
            return;
        }

        // The BIOS question names are quoted and joined with "and" for the dialog.
        var questions = string.Join(" and ", review.Changes.Select(c => "“" + c.Question + "”"));
        // Declining leaves only the driver-side profiles, and the toast says so.
        if (!await Main.ConfirmAsync("Turn on Resizable BAR in BIOS?",
                "Resizable BAR needs " + questions + " on, and they're currently off. Obderel saves your BIOS settings first, writes only these, and reads them back; “Ultimate BIOS Optimization” can restore them. They take effect after a restart.\n\nIf the PC doesn't start afterwards, enter BIOS setup and choose Load Optimized Defaults, or clear CMOS.",
                "Turn on in BIOS", true))
        {
            Main.Toast("Driver part only",
                "Resizable BAR won't take effect until Above 4G Decoding and Re-Size BAR are on in your BIOS.",
                ToastKind.Info, false);
            return;
        }

        try
        {
            var services = _page.Shell.Services;
            // The write goes through the firmware journal, so "Restore BIOS settings" on the
            // advisor card can put it back.
            var batch = await services.FirmwareCli.ApplyAsync(identity, [rebar],
                BiosContext.From(Engine.System.Hardware), services.FirmwareJournal, CancellationToken.None);
            // One verified write is enough to mark a restart as pending.
            if (batch.Written.Any(w => w.Verified))
            {
                _page.Shell.RestartPending = true;
                Main.Toast("Resizable BAR enabled in BIOS", "Restart to apply it; the per-game profiles are being set now.", ToastKind.Success, false);
                return;
            }
            Main.Toast("BIOS didn't keep Resizable BAR",
                "Check Above 4G Decoding and Re-Size BAR in BIOS setup. The per-game profiles are still being set.",
                ToastKind.Error, false);
        }
        catch (FirmwareWriteUncertainException e)
        {
            // An uncertain write gets its own message; any other exception is reported as a
            // failure to change the BIOS.
            Main.Toast("BIOS write not confirmed", e.Message, ToastKind.Error, false);
        }
        catch (Exception e)
        {
            Main.Toast("Couldn't change the BIOS", e.Message, ToastKind.Error, false);
        }
    }

    [RelayCommand]
    private async Task RevertAsync()
    {
        // Checks neither ownership nor remote pause, so a locked or paused card can still be
        // turned off.
        if (IsBusy) return;

        // Clears the previous outcome, then reverts and rereads the status.
        Op = Operation.Revert;
        Result = Outcome.None;
        LastResult = null;
        try
        {
            var result = await Engine.RevertAsync(Definition, CancellationToken.None);
            await RefreshStatusAsync();
            OptionsDirty = false;
            // Success needs both a successful revert and an Off status on the recheck; anything
            // else counts as Partial.
            if (result.Success && State == TweakState.Off)
            {
                // The restart flag is set only on success, and UiState reads it only while the
                // tweak is off.
                RevertNeedsRestart = result.NeedsRestart;
                if (result.NeedsRestart) _page.Shell.RestartPending = true;
                Main.Toast(Title, "Original settings restored." + (result.NeedsRestart ? " Restart to finish." : ""),
                    ToastKind.Success, _page.Shell.IsSandbox);
                await _page.SyncEnabledMaskAsync();
            }
            else
            {
                Result = Outcome.Partial;
                LastResult = result.Error ?? "Some settings couldn't be restored.";
                Main.Toast("Couldn't fully revert " + Title, LastResult, ToastKind.Error, false);
            }
            await LoadChangesAsync();
        }
        finally
        {
            Op = Operation.None;
            _page.RaiseSummary();
        }
    }

    [RelayCommand]
    private async Task RunAsync()
    {
        // Same guards as ApplyAsync, without the game list, blocker and dialog checks.
        if (!IsOwned || IsBusy || BlockedByConfig()) return;

        // The first option is the cleanup level; "strong" and "max" each ask for their own
        // confirmation.
        if (Definition.Id == CleanupId && Options[0].Selected == "strong"
            && !await Main.ConfirmAsync("Deep clean",
                "This permanently empties your Recycle Bin and compacts Windows' component store (can take several minutes).",
                "Clean now", true))
            return;

        if (Definition.Id == CleanupId && Options[0].Selected == "max"
            && !await Main.ConfirmAsync("Maximum clean",
                "Everything in Deep, plus Prefetch, Windows caches, system logs, Defender scan history and the Application and System event logs. None of it can be brought back, and Windows may start a little slower the next few times.",
                "Clean now", true))
            return;

        Op = Operation.Run;
        Result = Outcome.None;
        LastResult = null;
        try
        {
            // Estimates the space to be freed from the preview's Current sizes. Example: "1.5 GB"
            // and "300 MB" sum to 1,925,185,536 bytes.
            var before = Changes.Sum(c => ParseBytes(c.Current));
            var result = await Engine.ApplyAsync(Definition, SelectedOptions(), null, CancellationToken.None);
            if (result.Success)
            {
                if (!_page.Shell.IsSandbox)
                    _page.Shell.Services.Telemetry.OptimizationApplied(Definition.Id);
                LastRunAt = DateTimeOffset.Now;
                // A sandbox run reports a simulation; a zero estimate reports only "Done.".
                LastResult = _page.Shell.IsSandbox
                    ? "Simulated: no files were deleted."
                    : before > 0 ? "Freed about " + CleanFiles.Format(before) + "." : "Done.";
                Main.Toast(Title, LastResult, ToastKind.Success, _page.Shell.IsSandbox);
            }
            else
            {
                // The failure also marks Result, so the card shows Failed and offers another try.
                Result = Outcome.Failed;
                LastResult = result.Error;
                Main.Toast("Couldn't run " + Title, result.Error ?? "", ToastKind.Error, false);
            }
            // The reload shows what remains after the run.
            await LoadChangesAsync();
        }
        finally
        {
            Op = Operation.None;
            _page.RaiseSummary();
        }
    }

    /// <summary>
    /// Accepts only text of the form "number unit" with a unit of GB, MB or KB; anything else gives
    /// 0. The number is parsed with the current culture, and "512 MB" gives 536,870,912.
    /// </summary>
    private static long ParseBytes(string text)
    {
        var parts = text.Split(' ');
        if (parts.Length != 2 || !double.TryParse(parts[0], out var value)) return 0;
        return parts[1] switch
        {
            "GB" => (long)(value * 1073741824d),
            "MB" => (long)(value * 1048576d),
            "KB" => (long)(value * 1024d),
            _ => 0
        };
    }

    private async Task ScanFindingsAsync()
    {
        // The scan runs off the UI thread; HasScanned is set only after the findings arrive, and a
        // failure keeps the old findings and shows a toast.
        try
        {
            var system = Engine.System;
            var findings = await Task.Run(() => BiosAdvisor.Scan(system.Hardware, system.Registry));
            Findings.Clear();
            foreach (var finding in findings) Findings.Add(finding);
            HasScanned = true;
        }
        catch (Exception e)
        {
            Main.Toast("Scan failed", e.Message, ToastKind.Error, false);
        }
    }

    // ---- BIOS ----
    public bool HasBiosRows => BiosRows.Count > 0;

    [ObservableProperty]
    public partial string? BiosSummary { get; set; }

    /// <summary>
    /// Counts ticked rows on every read; RaiseBios is called when a row's selection changes, so
    /// bindings follow.
    /// </summary>
    public int SelectedBiosCount => BiosRows.Count(r => r.IsSelected);

    public bool CanApplyBios => SelectedBiosCount > 0 && !IsBusy;

    public string ApplyBiosText => SelectedBiosCount == 1 ? "Apply 1 setting" : $"Apply {SelectedBiosCount} settings";

    public bool CanRestoreBios => ActiveBiosChanges > 0 && !IsBusy;

    /// <summary>
    /// Counted from the firmware journal on every read, so it follows writes, restores and
    /// reconciles without a field of its own.
    /// </summary>
    private int ActiveBiosChanges => _page.Shell.Services.FirmwareJournal.All.Count(e => e.IsActive);

    private BiosGoal BiosGoalNow => _page.Shell.Services.Settings.BiosGoal;

    /// <summary>
    /// Radio-style pair: a setter only acts on true, so the false sent to the other button does
    /// nothing.
    /// </summary>
    public bool IsBiosGoalFps
    {
        get => BiosGoalNow == BiosGoal.Fps;
        set
        {
            if (value) SetBiosGoal(BiosGoal.Fps);
        }
    }

    public bool IsBiosGoalInputLag
    {
        get => BiosGoalNow == BiosGoal.InputLag;
        set
        {
            if (value) SetBiosGoal(BiosGoal.InputLag);
        }
    }

    public string BiosGoalText => BiosGoalNow == BiosGoal.Fps
        ? "Highest FPS keeps deep C-states and boost features on, so the CPU reaches its highest single-core clocks. Power-saving that only adds wake-up latency is left for you to pick."
        : "Lowest input lag turns off deep sleep and link power saving everywhere, so the CPU and devices answer instantly. Peak single-core boost can drop slightly.";

    /// <summary>
    /// Does nothing when the goal is unchanged; otherwise persists it, preselects every row for the
    /// new goal and refreshes the goal texts and the state.
    /// </summary>
    private void SetBiosGoal(BiosGoal goal)
    {
        var settings = _page.Shell.Services.Settings;
        if (settings.BiosGoal == goal) return;
        settings.BiosGoal = goal;
        settings.Save();
        foreach (var row in BiosRows) row.Preselect(goal);
        foreach (var p in new[] { nameof(IsBiosGoalFps), nameof(IsBiosGoalInputLag), nameof(BiosGoalText) })
            OnPropertyChanged(p);
        RaiseBios();
    }

    private BiosStep BiosStepNow
    {
        get
        {
            // Advice-only wins over every other step.
            if (_biosAdviceOnly) return BiosStep.AdviceOnly;
            // A write or restore recorded after the firmware boot time needs a restart, whatever
            // the rows show. Example: a restore done after the last boot puts the card at Restart.
            if (_page.Shell.Services.FirmwareJournal.All.Any(e =>
                    (e.IsActive && e.AppliedAt > BootClock.Firmware) || e.RestoredAt > BootClock.Firmware))
                return BiosStep.Restart;
            // No rows means the BIOS has not been read yet, or the last reread failed.
            if (!HasBiosRows) return BiosStep.Read;
            // Done when rows exist but none can be selected.
            return BiosRows.Any(r => r.CanSelect) ? BiosStep.Choose : BiosStep.Done;
        }
    }

    /// <summary>The three steps of the BIOS flow, with the current one marked.</summary>
    public IReadOnlyList<BiosStepItem> BiosSteps
    {
        get
        {
            // AdviceOnly maps to 0, so no step is marked; Done maps to 4, which marks all three
            // steps as finished.
            var current = BiosStepNow switch
            {
                BiosStep.Read => 1,
                BiosStep.Choose => 2,
                BiosStep.Restart => 3,
                BiosStep.Done => 4,
                _ => 0
            };
            return
            [
                new BiosStepItem(1, "Read your BIOS", current > 1, current == 1),
                new BiosStepItem(2, "Choose and apply", current > 2, current == 2),
                new BiosStepItem(3, "Restart", current > 3, current == 3),
            ];
        }
    }

    /// <summary>
    /// Raises the BIOS row values, then the whole derived state, because the step, texts and
    /// buttons depend on the rows.
    /// </summary>
    private void RaiseBios()
    {
        OnPropertyChanged(nameof(HasBiosRows));
        OnPropertyChanged(nameof(SelectedBiosCount));
        OnPropertyChanged(nameof(ApplyBiosText));
        RaiseState();
    }

    private FirmwareIdentity? WritableFirmware()
    {
        // A sandbox session cannot read or write firmware, so the user is told to run with
        // administrator rights.
        if (_page.Shell.IsSandbox)
        {
            Main.Toast("Administrator required",
                "Run Obderel as administrator (not in demo mode) to read or change BIOS settings.",
                ToastKind.Info, false);
            return null;
        }

        // An unidentified board counts as one problem, and the machine check lists any others.
        var identity = FirmwareIdentityProbe.Read(Engine.System.Hardware.IsLaptop);
        IReadOnlyList<string> problems = identity is not null
            ? FirmwareSafetyPolicy.CheckMachine(identity)
            : ["The motherboard and BIOS couldn't be identified."];
        // Only a machine with no problems gets an identity back.
        if (problems.Count == 0) return identity;

        // The problems become the advice-only summary shown by StateDetail.
        BiosSummary = "Obderel can't change this PC's BIOS: " + string.Join(" ", problems);
        return null;
    }

    // A read walks the hardware and runs the export tool, so it stays off the UI thread.
    [RelayCommand]
    private async Task CheckBiosAsync()
    {
        // Only an owned, idle advisor card can read.
        if (!IsOwned || IsBusy || !IsAdvisor) return;

        var identity = WritableFirmware();
        // The confirmation appears only when the firmware can be written; the advice-only path
        // scans findings without asking.
        if (identity is not null && !await Main.ConfirmAsync("Read your BIOS settings?",
                "Obderel downloads AMI's SCEWIN tool, checks it against known hashes, and runs its export. It loads an AMI driver to read the settings. Nothing is changed.",
                "Read settings", false))
            return;

        Op = Operation.Scan;
        try
        {
            // Findings are scanned on both paths; the export below runs only when the firmware can
            // be written.
            await ScanFindingsAsync();
            _biosAdviceOnly = identity is null;
            if (identity is null) return;

            var export = await _page.Shell.Services.FirmwareCli.ExportAsync(CancellationToken.None);
            // The identity is stored only after a successful export, for the check in
            // ApplyBiosAsync.
            _biosIdentity = identity;
            ShowBiosReview(AmisceScript.Parse(export.Script), identity);
        }
        catch (Exception e)
        {
            Main.Toast("Couldn't read the BIOS", e.Message, ToastKind.Error, false);
        }
        finally
        {
            Op = Operation.None;
            // RaiseBios runs on every exit, so the step and buttons follow whatever the read
            // produced.
            RaiseBios();
        }
    }

    private void ShowBiosReview(AmisceScript export, FirmwareIdentity identity)
    {
        var journal = _page.Shell.Services.FirmwareJournal;
        // The journal is reconciled with the fresh export before the active set is read, so rows
        // mark only changes still in effect.
        journal.Reconcile(export, identity, DateTimeOffset.Now);
        var active = journal.All.Where(e => e.IsActive).Select(e => e.SettingId).ToHashSet();
        var reviews = FirmwareSafetyPolicy.Review(BiosSettings.All, export, BiosContext.From(Engine.System.Hardware));

        // Handlers are removed from the old rows before they are dropped, so a discarded row can
        // no longer refresh the card.
        foreach (var row in BiosRows) row.PropertyChanged -= OnBiosRowChanged;
        BiosRows.Clear();
        // Only settings ready to change or already set get a row, ordered by review state and then
        // by group.
        foreach (var review in reviews
                     .Where(r => r.State is BiosSettingState.Ready or BiosSettingState.AlreadySet)
                     .OrderBy(r => r.State)
                     .ThenBy(r => r.Setting.Group))
        {
            var row = new BiosSettingRowViewModel(review, active.Contains(review.Setting.Id), BiosGoalNow);
            row.PropertyChanged += OnBiosRowChanged;
            BiosRows.Add(row);
        }

        // Example: of 40 catalog settings, 6 ready, 10 already set and 24 not found gives "6 can
        // be optimized, 10 already are, and 24 of … 40 aren't on this BIOS".
        var optimizable = reviews.Count(r => r.State == BiosSettingState.Ready);
        var optimal = reviews.Count(r => r.State == BiosSettingState.AlreadySet);
        var missing = reviews.Count(r => r.State == BiosSettingState.NotFound);
        BiosSummary = $"{identity.BoardManufacturer} {identity.BoardProduct}, BIOS {identity.BiosVersion}: {export.QuestionNames.Count} settings read. {optimizable} can be optimized, {optimal} already are, and {missing} of Obderel's {BiosSettings.All.Count} aren't on this BIOS.";
        RaiseBios();
    }

    /// <summary>
    /// Only selection changes matter; other row property changes are ignored.
    /// </summary>
    private void OnBiosRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BiosSettingRowViewModel.IsSelected)) RaiseBios();
    }

    [RelayCommand]
    private async Task ApplyBiosAsync()
    {
        // The selection is captured before the guards and confirmation, so the dialog count
        // matches what gets written.
        var selected = BiosRows.Where(r => r.IsSelected).Select(r => r.Setting).ToArray();
        if (!IsOwned || IsBusy || selected.Length == 0) return;

        // A remote pause blocks BIOS writes with its own message.
        if (IsRemotelyPaused)
        {
            Main.Toast("Paused", "Changing BIOS settings is paused for now. Try again later.", ToastKind.Info, false);
            return;
        }

        var identity = WritableFirmware();
        if (identity is null) return;

        // The write is refused unless the identity read now matches the one from the last export,
        // so the choices were made against this firmware.
        if (_biosIdentity is null || identity != _biosIdentity)
        {
            Main.Toast("Read the BIOS again", "The firmware changed since the last read. Read your BIOS settings again first.", ToastKind.Info, false);
            return;
        }

        // Each selected setting with a caution adds one bullet to the confirmation text.
        var cautions = selected.Where(s => s.Caution is not null).Select(s => "• " + s.Title + ": " + s.Caution).ToArray();
        if (!await Main.ConfirmAsync($"Change {selected.Length} BIOS setting{(selected.Length == 1 ? "" : "s")}?",
                "Obderel saves your current BIOS settings first, writes only the settings you picked, and reads them back. They take effect after a restart, and \"Restore BIOS settings\" here puts them back.\n\n"
                + (cautions.Length != 0 ? string.Join("\n", cautions) + "\n\n" : "")
                + "If the PC doesn't start afterwards, enter BIOS setup and choose Load Optimized Defaults, or clear CMOS (see your motherboard manual).",
                "Change settings", true))
            return;

        Op = Operation.Apply;
        try
        {
            var services = _page.Shell.Services;
            var batch = await services.FirmwareCli.ApplyAsync(identity, selected,
                BiosContext.From(Engine.System.Hardware), services.FirmwareJournal, CancellationToken.None);
            // Question names of the written settings that failed read-back verification.
            var unverified = batch.Written.Where(w => !w.Verified).Select(w => w.Change.Question).ToArray();

            // Zero writes means every selected value was already in place.
            if (batch.Written.Count == 0)
            {
                Main.Toast("Nothing to change", "Your BIOS already has these settings.", ToastKind.Info, false);
            }
            else if (unverified.Length == batch.Written.Count
                     && batch.Written.All(w => string.Equals(w.ReadBackCode, w.Change.FromCode, StringComparison.OrdinalIgnoreCase)))
            {
                // No write verified, and every read-back still equals its original code, compared
                // without regard to case, so the BIOS is unchanged.
                Main.Toast("BIOS settings didn't stick",
                    "The BIOS didn't keep: " + string.Join(", ", unverified) + ". Nothing changed.",
                    ToastKind.Error, false);
            }
            else if (unverified.Length == batch.Written.Count)
            {
                // No write verified, but some read-back differs from the original, so the user is
                // sent to check the rows.
                Main.Toast("BIOS settings didn't stick",
                    "The BIOS didn't keep: " + string.Join(", ", unverified) + ". Check the values below; Restore puts back anything that changed.",
                    ToastKind.Error, false);
            }
            else if (unverified.Length != 0)
            {
                // Some writes verified and some did not.
                Main.Toast("Some settings didn't stick",
                    "The BIOS didn't keep: " + string.Join(", ", unverified) + ". The rest were changed; restart to apply them.",
                    ToastKind.Error, false);
            }
            else
            {
                Main.Toast("BIOS settings changed",
                    $"{batch.Written.Count} setting{(batch.Written.Count == 1 ? "" : "s")} written and checked. Restart to apply.",
                    ToastKind.Success, false);
            }

            // One verified write is enough to mark a restart as pending.
            if (batch.Written.Any(w => w.Verified)) _page.Shell.RestartPending = true;
            // Rereads after writes and after uncertain writes, so rows and journal match the BIOS;
            // other exceptions skip the reread.
            await RereadBiosAsync(identity);
        }
        catch (FirmwareWriteUncertainException e)
        {
            Main.Toast("BIOS write not confirmed", e.Message, ToastKind.Error, false);
            await RereadBiosAsync(identity);
        }
        catch (Exception e)
        {
            Main.Toast("BIOS settings not changed", e.Message, ToastKind.Error, false);
        }
        finally
        {
            Op = Operation.None;
            RaiseBios();
        }
    }

    [RelayCommand]
    private async Task RestoreBiosAsync()
    {
        // Checks neither ownership nor remote pause, so changed BIOS values can be put back at any
        // time.
        var journal = _page.Shell.Services.FirmwareJournal;
        var active = journal.All.Where(e => e.IsActive).ToArray();
        if (IsBusy || active.Length == 0) return;

        var identity = WritableFirmware();
        if (identity is null) return;

        if (!await Main.ConfirmAsync("Restore BIOS settings?",
                $"Obderel puts back the {active.Length} BIOS value{(active.Length == 1 ? "" : "s")} it changed, as they were before. Settings you've changed yourself since are left alone. Restart afterwards to apply.",
                "Restore", false))
            return;

        Op = Operation.Revert;
        try
        {
            var batch = await _page.Shell.Services.FirmwareCli.RestoreAsync(identity, journal, CancellationToken.None);
            var unverified = batch.Written.Where(w => !w.Verified).Select(w => w.Change.Question).ToArray();
            // Skipped entries, each carrying its own message, and unverified writes both count as
            // a partial restore.
            if (batch.Skipped.Count + unverified.Length > 0)
            {
                Main.Toast("Partly restored",
                    string.Join(" ", batch.Skipped.Select(s => s.Item2)
                        .Concat(unverified.Select(q => "\"" + q + "\" didn't go back."))),
                    ToastKind.Error, false);
            }
            else
            {
                // No writes at all means the values were already back to their originals.
                Main.Toast("BIOS settings restored",
                    batch.Written.Count > 0 ? "Restart to apply them." : "They were already back to how they were.",
                    ToastKind.Success, false);
            }

            if (batch.Written.Any(w => w.Verified)) _page.Shell.RestartPending = true;
            await RereadBiosAsync(identity);
        }
        catch (FirmwareWriteUncertainException e)
        {
            Main.Toast("BIOS restore not confirmed", e.Message, ToastKind.Error, false);
            await RereadBiosAsync(identity);
        }
        catch (Exception e)
        {
            Main.Toast("Couldn't restore BIOS settings", e.Message, ToastKind.Error, false);
        }
        finally
        {
            Op = Operation.None;
            RaiseBios();
        }
    }

    /// <summary>
    /// Stores the identity and rebuilds the review from a fresh export.
    /// </summary>
    private async Task RereadBiosAsync(FirmwareIdentity identity)
    {
        try
        {
            var export = await _page.Shell.Services.FirmwareCli.ExportAsync(CancellationToken.None);
            _biosIdentity = identity;
            ShowBiosReview(AmisceScript.Parse(export.Script), identity);
        }
        catch (Exception)
        {
            // On failure the old rows are dropped, so stale values are not shown; BiosStepNow then
            // falls back to Read unless a restart is pending.
            BiosRows.Clear();
            BiosSummary = "Read your BIOS settings again to see where they stand.";
        }
    }

    [RelayCommand]
    private Task UnlockAsync() => _page.Shell.Premium.UpgradeAsync(this);

    /// <summary>
    /// Creates at most one restore point per session, before the first apply on any card, when the
    /// setting allows it and the session is not a sandbox.
    /// </summary>
    private async Task MaybeCreateRestorePointAsync()
    {
        var services = _page.Shell.Services;
        if (!services.Settings.CreateRestorePoint || services.IsSandbox || _restorePointDone) return;
        // The static flag is set before the await, so a second apply does not try again, even when
        // creation fails.
        _restorePointDone = true;
        await RestorePoint.TryCreateAsync("Before Obderel optimizations");
    }

    /// <summary>
    /// Maps a few known game process names to display names; unknown names pass through unchanged.
    /// </summary>
    private static string FriendlyProcess(string name) => name switch
    {
        "FortniteClient-Win64-Shipping" => "Fortnite",
        "VALORANT-Win64-Shipping" => "VALORANT",
        "r5apex" or "r5apex_dx12" => "Apex Legends",
        "cod" => "Call of Duty",
        _ => name
    };

    /// <summary>
    /// The BIOS card's step; Read is the value when nothing else applies, and AdviceOnly replaces
    /// the numbered flow.
    /// </summary>
    private enum BiosStep
    {
        Read,
        Choose,
        Restart,
        Done,
        AdviceOnly,
    }
}
