using System.Net.Http;
using System.Net.Mail;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obderel.Api;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Obderel.App.ViewModels;

/// <summary>
/// Drives the sign-in / register / reset page. Validates locally and talks to the API.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    // Cancels an in-flight provider sign-in when the user closes the overlay.
    private CancellationTokenSource? _providerCts;

    /// <param name="autoResume">
    /// Try the stored session on construction (the default).
    /// </param>
    public LoginViewModel(MainViewModel main, bool autoResume = true)
    {
        _main = main;
        // A fresh install that has never signed in opens on the register form, but the stored
        // session is still tried below.
        if (autoResume && main.Services.IsFreshInstall && !main.Services.Settings.HasSignedIn)
        {
            Mode = LoginMode.Register;
        }
        // Fire-and-forget: the constructor can't await, so the form shows while the session check
        // runs.
        if (autoResume) { _ = ResumeAsync(); }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSignIn), nameof(IsRegister), nameof(IsReset), nameof(Heading), nameof(SubHeading), nameof(PrimaryText))]
    private LoginMode mode = LoginMode.SignIn;

    [ObservableProperty]
    private string username = "";

    // Plain string, not SecureString: WPF can't bind those, and every password API
    // ultimately takes a string anyway, so the control would convert right back.
    public string Password
    {
        // Written by hand instead of [ObservableProperty] so that setting the password also clears
        // its error.
        get;
        set
        {
            if (field == value)
            {
                return;
            }
            field = value;
            PasswordError = null; // typing is the fix, so the error shouldn't linger behind it
            OnPropertyChanged();
        }
    } = "";

    [ObservableProperty]
    private string email = "";

    [ObservableProperty]
    private string? usernameError;

    [ObservableProperty]
    private string? passwordError;

    [ObservableProperty]
    private string? emailError;

    [ObservableProperty]
    private bool showPassword;

    [ObservableProperty]
    private bool rememberMe = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty]
    private bool isSubmitting;

    [ObservableProperty]
    private bool isResuming;

    [ObservableProperty]
    private string? error;

    [ObservableProperty]
    private string? notice;

    // Which provider we're waiting on; null when none.
    [ObservableProperty]
    private string? waitingFor;

    public bool IsSignIn => Mode == LoginMode.SignIn;
    public bool IsRegister => Mode == LoginMode.Register;
    public bool IsReset => Mode == LoginMode.Reset;
    public bool IsIdle => !IsBusy;

    /// <summary>Whether the services run against the demo account.</summary>
    public bool IsDemo => _main.Services.IsDemoAccount;

    public string Heading => Mode switch
    {
        LoginMode.Register => "Create your free account",
        LoginMode.Reset => "Reset your password",
        _ => "Welcome back",
    };

    public string SubHeading => Mode switch
    {
        LoginMode.Register => $"Free plan: {Obderel.Core.Tweaks.Plan.FreeIds.Count} optimizations, no card needed.",
        LoginMode.Reset => "We'll email you a link to choose a new password.",
        _ => IsDemo
            ? "Demo mode: any username and password works."
            : "Sign in to continue optimizing.",
    };

    public string PrimaryText => Mode switch
    {
        LoginMode.Register => "Create account",
        LoginMode.Reset => "Send reset link",
        _ => "Sign in",
    };

    private async Task ResumeAsync()
    {
        IsResuming = true;
        try
        {
            // The failures the form's own submit handles are caught here too, since nothing
            // observes this task and an escaping one would leave IsResuming true.
            var result = await _main.Services.Api.ResumeSessionAsync();
            if (result.Success)
            {
                _main.ShowApp();
                return;
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // A stale token during a brief outage shouldn't block sign-in; just show the form.
        }
        // Only reached when the form is needed. After a successful resume the flag stays set,
        // because the app is shown instead of the form.
        IsResuming = false;
    }

    [RelayCommand]
    private void SwitchMode(LoginMode mode)
    {
        // Errors and the revealed password belong to the form being left, so they are reset with
        // the mode.
        Mode = mode;
        Error = Notice = null;
        EmailError = PasswordError = UsernameError = null;
        ShowPassword = false;
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // Clear the previous outcome first, so a failed validation doesn't leave an old error or
        // notice on screen.
        Error = Notice = null;
        if (!Validate())
        {
            return;
        }

        // IsSubmitting is set only here, not in ProviderAsync. This tells a form submit apart from
        // a provider wait, while IsBusy covers both.
        IsBusy = IsSubmitting = true;
        try
        {
            switch (Mode)
            {
                case LoginMode.Register:
                    // Username and email are trimmed; the password goes through exactly as typed.
                    Finish(await _main.Services.Api.RegisterAsync(Email.Trim(), Username.Trim(), Password));
                    break;

                case LoginMode.Reset:
                    await _main.Services.Api.RequestPasswordResetAsync(Email.Trim());
                    // The same notice is shown whether or not the email has an account.
                    Notice = "If that email has an account, a reset link is on its way.";
                    break;

                default:
                    Finish(await _main.Services.Api.LoginAsync(Username.Trim(), Password, RememberMe));
                    break;
            }
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
        }
        catch (HttpRequestException)
        {
            Error = "Can't reach Obderel. Check your internet connection and try again.";
        }
        catch (TaskCanceledException)
        {
            Error = "The server took too long to respond. Try again.";
        }
        finally
        {
            IsBusy = IsSubmitting = false;
        }
    }

    private bool Validate()
    {
        EmailError = (Mode is LoginMode.Register or LoginMode.Reset) && !MailAddress.TryCreate(Email.Trim(), out _)
            ? "Enter a valid email address." : null;

        // Reset needs only the email. Stale username or password errors can't block it because
        // SwitchMode clears them.
        if (Mode != LoginMode.Reset)
        {
            UsernameError = Username.Trim().Length < 3
                ? Mode == LoginMode.Register ? "Choose a username (at least 3 characters)."
                                             : "Enter your username (at least 3 characters)."
                : null;
            // Register requires 8 characters. Sign-in only requires a non-empty password, so
            // existing accounts with shorter passwords can still log in.
            PasswordError = Password.Length < (Mode == LoginMode.Register ? 8 : 1)
                ? Mode == LoginMode.Register ? "Use at least 8 characters." : "Enter your password."
                : null;
        }

        // Every check runs before returning, so all field errors show at once rather than one per
        // submit.
        return EmailError is null && UsernameError is null && PasswordError is null;
    }

    // Editing a field clears its validation error.
    partial void OnUsernameChanged(string? value) => UsernameError = null;
    partial void OnEmailChanged(string? value) => EmailError = null;

    private void Finish(AuthResult result)
    {
        if (result.Success)
        {
            _main.ShowApp();
            return;
        }
        // The fallback message covers a failed result that carries no error text.
        Error = result.Error ?? "Those details didn't match. Try again.";
    }

    /// <param name="provider">The external provider to sign in with.</param>
    /// <remarks>The wait can be cancelled with <see cref="CancelProvider"/>.</remarks>
    [RelayCommand]
    private async Task ProviderAsync(LoginMethod provider)
    {
        Error = Notice = null;
        EmailError = PasswordError = UsernameError = null;

        // A new source per attempt, so cancelling one wait never affects a later attempt.
        _providerCts = new CancellationTokenSource();
        IsBusy = true;
        // Any provider other than Google or Discord is labelled "X".
        WaitingFor = provider switch
        {
            LoginMethod.Google => "Google",
            LoginMethod.Discord => "Discord",
            _ => "X",
        };

        try
        {
            var result = await _main.Services.Api.LoginWithProviderAsync(
                provider, RememberMe, _providerCts.Token);
            Finish(result);
        }
        catch (OperationCanceledException)
        {
            // The user cancelled. Leave the form exactly as it was.
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
        }
        catch (HttpRequestException)
        {
            Error = "Can't reach Obderel. Check your internet connection and try again.";
        }
        finally
        {
            IsBusy = false;
            // Clearing this in finally ends the waiting state on success, failure and cancel
            // alike.
            WaitingFor = null;
        }
    }

    [RelayCommand]
    private void CancelProvider() => _providerCts?.Cancel();
}

/// <summary>One toast notification.</summary>
public sealed partial class NotificationViewModel : ObservableObject
{
    internal DispatcherTimer? Timer;

    public NotificationViewModel(string title, string message, ToastKind kind, bool isDemo)
    {
        Title = title;
        Message = message;
        Kind = kind;
        IsDemo = isDemo;
        Time = DateTimeOffset.Now;
        // A new toast counts as one raise. Repeats are tracked by raising Count on the existing
        // toast.
        Count = 1;
    }

    public string Title { get; }
    public string Message { get; }
    public ToastKind Kind { get; }
    public bool IsDemo { get; }

    /// <summary>
    /// Time is settable so a repeated toast can show when it was last raised; TimeText refreshes
    /// with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TimeText))]
    private DateTimeOffset time;

    /// <summary>
    /// How many times this toast has been raised. 1 means a single toast; the badge only shows above that.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRepeats))]
    private int count;

    public bool HasRepeats => Count > 1;

    /// <summary>
    /// A 12-hour clock, for example 2:05 PM. The AM/PM text follows the current culture.
    /// </summary>
    public string TimeText => Time.LocalDateTime.ToString("h:mm tt");

    /// <summary>
    /// Kinds without a case here fall back to Info.
    /// </summary>
    public Tone Tone => Kind switch
    {
        ToastKind.Success => Tone.Success,
        ToastKind.Error => Tone.Danger,
        ToastKind.Premium => Tone.Accent,
        _ => Tone.Info,
    };

    public string Glyph => Kind switch
    {
        ToastKind.Success => "\uE930",
        ToastKind.Error => "\uE783",
        ToastKind.Premium => "\uE735",
        _ => "\uE946",
    };

    /// <summary>
    /// Repeats match on title and message only, by exact ordinal comparison. Kind and IsDemo are
    /// not compared.
    /// </summary>
    internal bool SameAs(string title, string message) => Title == title && Message == message;
}
