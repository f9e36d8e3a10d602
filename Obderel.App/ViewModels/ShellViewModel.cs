using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obderel.Api;
using Obderel.App.Services;

namespace Obderel.App.ViewModels;

/// <summary>
/// Owns the shell: navigation between pages, the account menu, notifications and
/// modals. Holds the pages' view models so they are created once and keep their state.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Builds every page view model up front and passes itself in, so switching pages never
    /// rebuilds them or loses their state.
    /// </summary>
    public ShellViewModel(MainViewModel main)
    {
        Main = main;
        Optimize = new OptimizeViewModel(this);
        Premium  = new PremiumViewModel(this);
        News     = new NewsViewModel(this);
        Settings = new SettingsViewModel(this);

        // PageSubtitle on the Optimize page is Optimize.Subtitle passed through, so a change there
        // has to be raised again here.
        Optimize.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OptimizeViewModel.Subtitle))
                OnPropertyChanged(nameof(PageSubtitle));
        };

        // The remote config can change while the app is open, so the words
        // describing it have to follow it.
        Services.Config.PropertyChanged += (_, e) =>
        {
            // Only a change of Current alters the notice and upsell texts; other Config properties
            // are ignored.
            if (e.PropertyName != nameof(RemoteConfigService.Current)) return;
            OnPropertyChanged(nameof(ShowConfigNotice)); OnPropertyChanged(nameof(UpsellText));
            OnPropertyChanged(nameof(ConfigNoticeText));
        };

        // Fire-and-forget: the constructor can't await. StartAsync catches the welcome lookup's
        // failures itself, but nothing here observes a failure from Optimize.LoadAsync.
        _ = StartAsync();
    }

    public MainViewModel Main { get; }
    public AppServices Services => Main.Services;

    public OptimizeViewModel Optimize { get; }
    public PremiumViewModel Premium { get; }
    public NewsViewModel News { get; }
    public SettingsViewModel Settings { get; }

    // The premium numbers shown in the sidebar and on the pages are all the same
    // three facts, formatted once: what the account is, what it has, and what
    // owning it costs. Keeping them here stops the two surfaces drifting apart.

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentPage), nameof(PageTitle),
        nameof(PageSubtitle), nameof(IsOptimize), nameof(IsPremiumPage), nameof(IsNews), nameof(IsSettings))]
    public partial Page Page { get; set; }

    /// <summary>
    /// PageSubtitle depends on IsPremium only while the Premium page is showing, but it is raised
    /// on every change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlanText), nameof(PlanDetail),
        nameof(PageSubtitle))]
    public partial bool IsPremium { get; set; }

    [ObservableProperty] public partial bool IsNotificationsOpen { get; set; }
    [ObservableProperty] public partial bool RestartPending { get; set; }
    [ObservableProperty] public partial bool ShowWelcome { get; set; }

    public RemoteConfigService Config => Services.Config;
    public bool ShowConfigNotice => Config.Current.ApplyingPaused;
    public string ConfigNoticeText => Config.Current.Notice ??
        "Obderel has paused applying optimizations for now. " +
        "You can still browse everything and turn off anything that's on.";

    public string Username => Services.Api.CurrentSession?.Name ?? "Player";
    /// <summary>
    /// An empty name gives "?" rather than failing on the range; "player" gives "P".
    /// </summary>
    public string Initial => Username.Length > 0 ? Username[..1].ToUpperInvariant() : "?";

    public bool IsSandbox => Services.IsSandbox;
    public bool IsDemo => Services.IsDemoAccount;

    public string ModeText => IsDemo ? "Demo" : "Preview";

    public string ModeDetail => IsDemo
        ? "Offline demo account. Checkout is simulated and every change is simulated in memory."
        : "Running without administrator rights. Changes are simulated until you restart Obderel as administrator.";

    /// <summary>
    /// Empty outside sandbox, so the restart message gets no extra line on a real run.
    /// </summary>
    public string RestartNote => IsSandbox ? $"({ModeText} mode: nothing on this PC actually changed.)" : "";

    public string PlanText => IsPremium ? "Premium" : "Free plan";

    public string PlanDetail => IsPremium
        ? $"All {Optimize.TotalCount} optimizations are unlocked, including ones added later."
        : $"{IncludedText}. Premium unlocks all {Optimize.TotalCount} for {PriceText}, once.";

    public string PriceText => Services.Api.Premium.PriceText;
    public string IncludedText => $"{Optimize.OwnedCount} of {Optimize.TotalCount} included";
    /// <summary>
    /// Guarded so an empty catalogue gives 0 instead of NaN; 3 owned of 12 gives 0.25.
    /// </summary>
    public double IncludedFraction => Optimize.TotalCount == 0 ? 0 : (double)Optimize.OwnedCount / Optimize.TotalCount;

    public string UpsellText => Config.Current.ApplyingPaused
        ? "Applying is paused for now. Premium works as soon as it resumes."
        : $"Unlock all {Optimize.TotalCount} optimizations for {PriceText}, once.";

    /// <summary>
    /// Any Page value not listed, including Optimize, falls back to the Optimize page.
    /// </summary>
    public ObservableObject CurrentPage => Page switch
    {
        Page.Premium => Premium,
        Page.News => News,
        Page.Settings => Settings,
        _ => Optimize,
    };

    public string PageTitle => Page switch
    {
        Page.Premium => "Premium",
        Page.News => "News",
        Page.Settings => "Settings",
        _ => "Optimize",
    };

    public string PageSubtitle => Page switch
    {
        Page.Premium => IsPremium
            ? "Every optimization is unlocked on your account."
            : $"Every optimization for one payment of {PriceText}. No subscription.",
        Page.News => "Updates from the Obderel team.",
        Page.Settings => "Preferences are saved on this PC.",
        _ => Optimize.Subtitle,
    };

    // Segmented-control bindings: the control toggles whole properties between
    // true and false. Setting the one on turns that page on; the rest follow.

    public bool IsOptimize { get => Page == Page.Optimize; set { if (value) Page = Page.Optimize; } }
    /// <summary>
    /// Setting false is ignored: a segmented control clears the old button as it sets the new one,
    /// and acting on the false would undo the change.
    /// </summary>
    public bool IsPremiumPage { get => Page == Page.Premium; set { if (value) Page = Page.Premium; } }
    public bool IsNews { get => Page == Page.News; set { if (value) Page = Page.News; } }
    public bool IsSettings { get => Page == Page.Settings; set { if (value) Page = Page.Settings; } }

    private readonly CancellationTokenSource _life = new();

    /// <summary>
    /// Owned and total counts live on Optimize, so nothing here notices them change; whatever
    /// changes them must call this.
    /// </summary>
    internal void RaisePlan()
    {
        OnPropertyChanged(nameof(IncludedText));
        OnPropertyChanged(nameof(IncludedFraction));
        OnPropertyChanged(nameof(UpsellText));
        OnPropertyChanged(nameof(PlanDetail));
        Premium.Raise();
    }

    partial void OnPageChanged(Page value)
    {
        // Opening another page has nothing to say about notifications, so the
        // panel closes rather than sitting open behind the current page.
        IsNotificationsOpen = false;

        // The page a person reaches by choice on the way to buying is exactly the
        // one that says whether anyone does.
        if (value == Page.Premium)
            Services.Telemetry.Track(TelemetryEvents.UpgradeViewed, new() { ["source"] = "app" });
    }

    /// <summary>
    /// Only opening marks them read; closing leaves the count as it is.
    /// </summary>
    partial void OnIsNotificationsOpenChanged(bool value)
    {
        // Reading a notification and opening the bell are the same gesture here, so
        // the panel making the then-current count disappear is the mechanism, not a
        // side effect to work around.
        if (value) Main.MarkNotificationsRead();
    }

    /// <summary>
    /// The welcome check runs before loading, so a slow or failing check delays the load but never
    /// prevents it.
    /// </summary>
    private async Task StartAsync()
    {
        // The welcome note is asked once: the server remembers that it has been shown.
        try { ShowWelcome = await Services.Api.IsNewUserAsync(_life.Token); }
        catch { /* a connection hiccup just means no welcome note this time */ }

        await Optimize.LoadAsync();
    }

    // ---- navigation ----

    [RelayCommand] private void ShowPremium() => Page = Page.Premium;

    [RelayCommand]
    private void OpenNotificationSettings()
    {
        IsNotificationsOpen = false;
        Page = Page.Settings;
    }

    [RelayCommand]
    private async Task DismissWelcomeAsync()
    {
        ShowWelcome = false;
        // The note is already hidden locally; if the server call fails it may appear again next
        // launch.
        try { await Services.Api.CompleteOnboardingAsync(default); } catch { }
    }

    [RelayCommand] private async Task WelcomeShowPremiumAsync()
    {
        // Awaited first so the onboarding call finishes before the page switch, which fires the
        // upgrade telemetry.
        await DismissWelcomeAsync();
        Page = Page.Premium;
    }

    [RelayCommand]
    private async Task RestartNowAsync()
    {
        // Sandbox and demo runs changed nothing real, so no restart is offered and the prompt is
        // cleared.
        if (IsSandbox)
        {
            Main.Toast("Restart skipped",
                "Nothing was changed on this PC, so there's nothing to restart for.",
                ToastKind.Info, IsDemo);
            RestartPending = false;
            return;
        }

        if (!await Main.ConfirmAsync("Restart now?",
                "Save your work first. Windows will restart immediately to finish applying your optimizations.",
                "Restart", destructive: false))
            return;

        // Restarts immediately with no delay; the confirmation above is the only chance to save
        // work.
        Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });
    }

    [RelayCommand] private void DismissRestart() => RestartPending = false;
    [RelayCommand] private void SelectPage(Page page) => Page = page;

    [RelayCommand]
    private void RelaunchAsAdmin()
    {
        try
        {
            // runas asks for elevation; the current instance shuts down only after the elevated
            // one has been started.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
            Application.Current.Shutdown();
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            Main.Toast("Still in preview mode",
                "Administrator access wasn't granted, so changes stay simulated.",
                ToastKind.Info, false);
        }
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (!await Main.ConfirmAsync("Sign out?",
                "Optimizations you've applied stay on this PC. Sign back in to manage them.",
                "Sign out", destructive: false))
            return;

        // Cancelled before sign-out so a welcome lookup still in flight stops instead of finishing
        // for the old session.
        _life.Cancel();
        await Main.SignOutAsync();
    }
}
