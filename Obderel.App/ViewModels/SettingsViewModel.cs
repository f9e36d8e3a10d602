/*
 * Backs the settings page by mirroring app settings with immediate saving, running the self-update
 * flow and offering a bulk revert of active optimizations. Most values are read live through the
 * shared ShellViewModel and its services. The constructor subscribes to the games list, to
 * ActiveCount on the optimize view model, and to the update service's ready event, so derived
 * properties re-notify. UpdateAsync is a two-stage command: it checks first, and once an update is
 * ready the same button applies it.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obderel.App.Services;

namespace Obderel.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;

    public SettingsViewModel(ShellViewModel shell)
    {
        _shell = shell;
        // Games has no backing field, so the view is told to re-read it whenever the games list
        // changes.
        _shell.Services.Games.Changed += (_, _) => OnPropertyChanged(nameof(Games));

        _shell.Optimize.PropertyChanged += (_, e) =>
        {
            // Only ActiveCount changes affect the revert text and button; other property changes
            // are ignored.
            if (e.PropertyName != nameof(OptimizeViewModel.ActiveCount))
                return;
            OnPropertyChanged(nameof(RevertAllDetail));
            OnPropertyChanged(nameof(CanRevertAll));
        };

        // CanSelfUpdate is fixed for this instance's lifetime, and UpdateDetail gets its first
        // text here before the ready check below may replace it.
        CanSelfUpdate = Updates.CanSelfUpdate;
        UpdateDetail = CanSelfUpdate
            ? $"Obderel {Version} is installed."
            : "This copy doesn't update itself. Installs from the Microsoft Store are updated by the Store.";

        // The handler is posted to the UI dispatcher with BeginInvoke; if Application.Current is
        // null, nothing is shown.
        Updates.ReadyVersionChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(ShowUpdateReady);
        // Covers an update that was already ready before this view model was built, which the
        // event subscription alone would miss.
        if (Updates.ReadyVersion is not null)
            ShowUpdateReady();
    }

    private UpdateService Updates => _shell.Services.Updates;

    public bool CanSelfUpdate { get; }

    [ObservableProperty] private bool _isCheckingForUpdates;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateButtonText))]
    private bool _isUpdateReady;

    /// <summary>
    /// Marked null! because the constructor always assigns it.
    /// </summary>
    [ObservableProperty] private string _updateDetail = null!;

    public string UpdateButtonText => IsUpdateReady ? "Update now" : "Check for updates";

    private void ShowUpdateReady()
    {
        IsUpdateReady = true;
        UpdateDetail = $"Obderel {Updates.ReadyVersion} is ready. Updating restarts Obderel; " +
                       "your optimizations stay on.";
    }

    [RelayCommand]
    private async Task UpdateAsync()
    {
        if (IsUpdateReady)
        {
            // A simulated update only shows a toast, and IsUpdateReady stays true.
            if (Updates.IsSimulated)
            {
                _shell.Main.Toast(
                    "Update",
                    "In the real app, Obderel would now restart and install the update.",
                    ToastKind.Info,
                    true);
                return;
            }

            // When ApplyAndRestart returns false, the user is told that the update will install on
            // the next launch instead.
            if (!Updates.ApplyAndRestart())
                UpdateDetail = "Couldn't start the update. It will install the next time you open Obderel.";
            return;
        }

        // The flag is cleared after the check returns, and the switch then replaces the "Checking"
        // text depending on the status.
        IsCheckingForUpdates = true;
        UpdateDetail = "Checking for updates…";
        var check = await Updates.CheckAsync();
        IsCheckingForUpdates = false;

        switch (check.Status)
        {
            case UpdateCheckStatus.Ready:
                ShowUpdateReady();
                break;
            case UpdateCheckStatus.UpToDate:
                UpdateDetail = $"You're up to date. Obderel {Version} is the latest version.";
                break;
            case UpdateCheckStatus.Failed:
                UpdateDetail = "Couldn't check for updates. Check your internet connection and try again.";
                break;
        }
    }

    public string Username => _shell.Username;

    public string Initial => _shell.Initial;

    public string Version => AppServices.Version;

    public bool IsSandbox => _shell.Services.IsSandbox;

    public string DataDirectory => _shell.Services.DataDirectory;

    public IReadOnlyList<string> Games => _shell.Services.Games.Games;

    public OptimizeViewModel Optimize => _shell.Optimize;

    public ShellViewModel Shell => _shell;

    private AppSettings Settings => _shell.Services.Settings;

    public bool Sounds
    {
        get => Settings.Sounds;
        set
        {
            // Each settings setter writes the value, saves the settings, then notifies, so the
            // view reads back the value that was saved.
            Settings.Sounds = value;
            Settings.Save();
            OnPropertyChanged(nameof(Sounds));
        }
    }

    public bool CreateRestorePoint
    {
        get => Settings.CreateRestorePoint;
        set
        {
            Settings.CreateRestorePoint = value;
            Settings.Save();
            OnPropertyChanged(nameof(CreateRestorePoint));
        }
    }

    public bool PopupNotifications
    {
        get => Settings.PopupNotifications;
        set
        {
            Settings.PopupNotifications = value;
            Settings.Save();
            OnPropertyChanged(nameof(PopupNotifications));
        }
    }

    public bool UsagePings
    {
        get => Settings.UsagePings;
        set
        {
            Settings.UsagePings = value;
            Settings.Save();
            // Only turning pings off triggers the extra OptedOut call; turning them on just saves.
            if (!value)
                _shell.Services.Telemetry.OptedOut();
            OnPropertyChanged(nameof(UsagePings));
        }
    }

    public bool IsDemo => _shell.IsDemo;

    public bool NeedsAdmin => _shell.Optimize.NeedsAdmin;

    public string ModeTitle =>
        IsSandbox ? (IsDemo ? "Demo mode" : "Preview mode") : "Full access";

    public string ModeDetail =>
        IsSandbox
            ? _shell.ModeDetail
            : "Running as administrator. Changes are applied to Windows and recorded so they can be undone.";

    public string RevertAllDetail
    {
        get
        {
            var active = _shell.Optimize.ActiveCount;
            // With 3 active, for example, the text reads "for the 3 optimizations that are on";
            // exactly 1 uses the singular wording.
            return active switch
            {
                0 => "No optimizations are on right now.",
                1 => "Restores your original Windows settings for the 1 optimization that's on. Your plan is unaffected.",
                _ => $"Restores your original Windows settings for the {active} optimizations that are on. Your plan is unaffected.",
            };
        }
    }

    public bool CanRevertAll => _shell.Optimize.ActiveCount > 0;

    [RelayCommand]
    private void RelaunchAsAdmin() => _shell.RelaunchAsAdminCommand.Execute(null);

    [RelayCommand]
    private Task SignOut() => _shell.SignOutCommand.ExecuteAsync(null);

    [RelayCommand]
    private async Task RevertAllAsync()
    {
        // ToList takes a snapshot, so the count in the prompt and the set being reverted cannot
        // change as each revert clears IsActive.
        var active = _shell.Optimize.Tweaks.Where(t => t.IsActive).ToList();
        if (active.Count == 0)
        {
            _shell.Main.Toast("Nothing to revert", "No optimizations are currently applied on this PC.", ToastKind.Info);
            return;
        }

        var confirmed = await _shell.Main.ConfirmAsync(
            "Revert everything?",
            active.Count == 1
                ? "This restores the original Windows settings for the 1 optimization that's on."
                : $"This restores the original Windows settings for all {active.Count} optimizations that are on.",
            "Revert all",
            destructive: true);
        if (!confirmed)
            return;

        // Reverts run one after another in Tweaks order, each awaited before the next starts.
        foreach (var tweak in active)
            await tweak.RevertCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void OpenDataFolder()
        => Process.Start(new ProcessStartInfo(DataDirectory) { UseShellExecute = true });

    [RelayCommand]
    private void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
