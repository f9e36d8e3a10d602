using System.Collections.ObjectModel;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obderel.App.Services;

namespace Obderel.App.ViewModels;


/// <summary>One labelled value in an expandable notification detail list.</summary>
public sealed record DialogDetail(string Label, string Value, bool Emphasis = false);


/// <summary>The in-window dialog state driven by <c>MainWindow</c>.</summary>
public sealed partial class DialogViewModel : ObservableObject
{
    private readonly TaskCompletionSource<bool> _result = new();
    private System.Windows.Threading.DispatcherTimer? _countdown;

    public required string Title { get; init; }
    public required string Message { get; init; }
    public string ConfirmText { get; init; } = "Continue";
    public string CancelText { get; init; } = "Cancel";
    public bool IsDestructive { get; init; }

    /// <summary>Optional expandable detail rows (full request URL, headers, etc.).</summary>
    public IReadOnlyList<DialogDetail> Details { get; init; } = Array.Empty<DialogDetail>();

    /// <summary>Optional note shown above the buttons
    /// (e.g. the specific capability a demo account hit). Null collapses the row.</summary>
    public string? Note { get; init; }

    /// <summary>Tint of the <see cref="Note"/> row.</summary>
    public Tone NoteTone { get; init; } = Tone.Info;

    public bool HasDetails => Details.Count > 0;

    /// <summary>
    /// Seconds before the dialog cancels itself as if the Cancel button were pressed, so a
    /// forgotten or unattended prompt can't sit open forever. 0 disables it.
    /// </summary>
    public int AutoCancelSeconds { get; init; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CancelButtonText))]
    public partial int SecondsLeft { get; set; }

    public string CancelButtonText => SecondsLeft > 0 ? $"{CancelText} ({SecondsLeft})" : CancelText;

    public Task<bool> Result => _result.Task;

    internal void StartCountdown()
    {
        // Zero or negative disables the countdown and leaves SecondsLeft at 0, so the Cancel label
        // has no suffix.
        if (AutoCancelSeconds <= 0) return;
        SecondsLeft = AutoCancelSeconds;
        _countdown = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) =>
        {
            // The decrement raises change notifications, so the Cancel label updates every second.
            // Example: with 5 seconds the label runs "Cancel (5)" down to "Cancel (1)", then the
            // dialog cancels.
            if (--SecondsLeft <= 0) Cancel();
        };
        _countdown.Start();
    }

    [RelayCommand]
    private void Confirm() => Finish(true);

    [RelayCommand]
    private void Cancel() => Finish(false);

    private void Finish(bool result)
    {
        _countdown?.Stop();
        // TrySetResult makes a second Finish, such as a click racing the timer, a no-op; the first
        // result wins.
        _result.TrySetResult(result);
    }
}


/// <summary>The single-window state machine. The WPF view observes exactly one
/// of <see cref="Screen"/> / <see cref="Dialog"/> and swaps content — there are
/// no extra windows.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private const int MaxToasts = 3;   // visible stack before overflow
    private const int MaxHistory = 50; // lifetime log, memory-only
    public AppServices Services { get; }

    [ObservableProperty] public partial ObservableObject Screen { get; set; }

    /// <summary>When non-null the in-window dialog layer shows above the screen.</summary>
    [ObservableProperty] public partial DialogViewModel? Dialog { get; set; }

    // -- Notification stack + history -----------------------------------------------------

    public ObservableCollection<NotificationViewModel> Toasts { get; } = new();

    /// <summary>Every toast raised this session, newest first (the Notifications drawer's source).</summary>
    public ObservableCollection<NotificationViewModel> History { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnread))]
    public partial int UnreadCount { get; set; }

    public bool HasUnread => UnreadCount > 0;

    public MainViewModel(AppServices services)
    {
        Services = services;
        Screen = new LoginViewModel(this, autoResume: true);
        // HasHistory is computed, so it must be re-raised whenever the collection changes.
        History.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasHistory));
    }

    public bool HasHistory => History.Count > 0;

    /// <summary>Raises a notification (toast + history). Repeats of the latest toast coalesce into
    /// it (×N) instead of stacking. <paramref name="isDemo"/> tags demo-backend errors (red cue).</summary>
    public void Toast(string title, string message, ToastKind kind = ToastKind.Info, bool isDemo = false)
    {
        // Only toasts still on screen coalesce; once a toast has timed out or been dismissed, the
        // same title and message start a new entry.
        var repeat = Toasts.FirstOrDefault(t => t.SameAs(title, message));
        if (repeat is not null)
        {
            repeat.Count++;
            repeat.Time = DateTimeOffset.Now;
            // Restarting the timer gives the merged toast a fresh full dwell from this moment.
            repeat.Timer?.Stop(); repeat.Timer?.Start(); // refresh its dwell
            // Each repeat still counts as unread even though it adds no new history row.
            UnreadCount++;
            return;
        }

        var n = new NotificationViewModel(title, message, kind, isDemo);
        var lastHistory = History.FirstOrDefault();
        // Within 30 seconds of the newest history entry, a repeat bumps that entry's count instead
        // of adding a row. Example: three identical errors 10 seconds apart show as one entry ×3,
        // but the fresh toast n is still pushed to the stack.
        if (lastHistory is not null && lastHistory.SameAs(title, message) && DateTimeOffset.Now - lastHistory.Time < TimeSpan.FromSeconds(30))
        {
            lastHistory.Count++; lastHistory.Time = DateTimeOffset.Now;
        }
        else
        {
            History.Insert(0, n);
            while (History.Count > MaxHistory) History.RemoveAt(History.Count - 1);
        }
        UnreadCount++;

        // Notifications are counted in history and unread even when popups are off; only the
        // visible stack is skipped, and errors bypass the setting.
        if (!Services.Settings.PopupNotifications && kind != ToastKind.Error)
            return; // Errors still force a popup — they can't be silenced

        // Toasts are appended at the end, so removing index 0 drops the oldest. With MaxToasts at
        // 3, a fourth toast evicts the first, which stays in history.
        Toasts.Add(n);
        while (Toasts.Count > MaxToasts) Toasts.RemoveAt(0); // overflow → history only

        n.Timer = new System.Windows.Threading.DispatcherTimer
        {
            // Errors dwell longer so they can be read
            Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 8 : 5),
        };
        // The timer stops itself so a toast already removed by dismissal or eviction is not
        // removed again on a later tick.
        n.Timer.Tick += (_, _) => { n.Timer.Stop(); Toasts.Remove(n); };
        n.Timer.Start();
    }

    [RelayCommand]
    private void DismissToast(NotificationViewModel toast)
    {
        toast.Timer?.Stop();
        Toasts.Remove(toast);
    }

    public void MarkNotificationsRead() => UnreadCount = 0;

    [RelayCommand]
    private void ClearNotifications()
    {
        History.Clear();
        UnreadCount = 0;
    }

    public async Task<bool> ConfirmAsync(string title, string message, string confirmText = "Continue", bool destructive = false)
        => await ShowDialogAsync(new DialogViewModel
        {
            Title = title,
            Message = message,
            ConfirmText = confirmText,
            IsDestructive = destructive,
        });

    public async Task<bool> ShowDialogAsync(DialogViewModel dialog)
    {
        // Setting Dialog shows the overlay; the finally always hides it, even if awaiting the
        // result throws.
        Dialog = dialog;
        // The countdown starts only once the dialog is visible, so its seconds match what the user
        // sees.
        dialog.StartCountdown();
        try { return await dialog.Result; }
        finally { Dialog = null; }
    }

    public void ShowApp()
    {
        // Signing in to the API counts as having signed in — the app is usable from here on.
        if (!Services.Settings.HasSignedIn && !Services.IsDemoAccount)
        {
            Services.Settings.HasSignedIn = true;
            Services.Settings.Save();
        }
        Screen = new ShellViewModel(this);
        Services.Telemetry.OnSignedIn();
    }

    public async Task SignOutAsync()
    {
        // The server logout runs before any local state is cleared.
        await Services.Api.LogoutAsync(); // ends the server session (revoke) before tokens clear

        // Timers are stopped first so a pending tick cannot act on the cleared list.
        foreach (var toast in Toasts) toast.Timer?.Stop();
        Toasts.Clear();
        History.Clear();
        UnreadCount = 0;
        Screen = new LoginViewModel(this, autoResume: false);
    }
}


/// <summary>An option for the <see cref="SelectRow"/> segmented control.</summary>
public sealed record Choice<T>(T Value, string Label);


// ===========================================================================
//  Loading skeletons
// ===========================================================================

/// <summary>Widths for the staggered skeleton rows.</summary>
public static class Skeleton
{
    public static double[] Rows { get; } = { 180, 140, 200, 160, 120, 190, 150, 170 };
}
