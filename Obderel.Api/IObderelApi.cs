namespace Obderel.Api;

/// <summary>
/// Public SDK surface for the unified Obderel API. Callers hold an
/// <see cref="IObderelApi"/> instance, drive session lifecycle through
/// the auth methods, and read <see cref="CurrentSession"/> when they
/// need the session.
/// </summary>
public interface IObderelApi
{
    /// <summary>
    /// Latest authenticated session, or <c>null</c> when the caller
    /// is signed out.
    /// </summary>
    UserSession? CurrentSession { get; }

    /// <summary>
    /// Credential-based login. <paramref name="rememberMe"/> asks for
    /// the session to be remembered.
    /// </summary>
    Task<AuthResult> LoginAsync(string username, string password, bool rememberMe, CancellationToken ct = default);

    /// <summary>Create a new account.</summary>
    Task<AuthResult> RegisterAsync(string email, string username, string password, CancellationToken ct = default);

    /// <summary>Resume a previously remembered session.</summary>
    Task<AuthResult> ResumeSessionAsync(CancellationToken ct = default);

    /// <summary>Third-party provider login (Discord, Twitter, Google).</summary>
    Task<AuthResult> LoginWithProviderAsync(LoginMethod provider, bool rememberMe, CancellationToken ct = default);

    /// <summary>Send a reset link to the supplied email.</summary>
    Task RequestPasswordResetAsync(string email, CancellationToken ct = default);

    /// <summary>
    /// Ends the session without a cancellation token, unlike every other call here. Once signed
    /// out, CurrentSession is documented to read null. Callers holding an earlier UserSession
    /// should not keep treating it as current after this call.
    /// </summary>
    Task LogoutAsync();

    // ---------------------------------------------------------------
    //  Ownership + switches
    // ---------------------------------------------------------------

    /// <summary>Purchased bitmask.</summary>
    Task<long> GetOwnedMaskAsync(CancellationToken ct = default);

    /// <summary>Enabled-switches bitmask.</summary>
    Task<long> GetEnabledMaskAsync(CancellationToken ct = default);

    /// <summary>Set the enabled bitmask.</summary>
    Task SetEnabledMaskAsync(long mask, CancellationToken ct = default);

    // ---------------------------------------------------------------
    //  Lifecycle + premium
    // ---------------------------------------------------------------

    /// <summary>
    /// True when the caller's account has not completed the app's one-time
    /// onboarding.
    /// </summary>
    Task<bool> IsNewUserAsync(CancellationToken ct = default);

    /// <summary>Marks onboarding finished.</summary>
    Task CompleteOnboardingAsync(CancellationToken ct = default);

    /// <summary>Premium offer details to render.</summary>
    PremiumOffer Premium { get; }

    /// <summary>
    /// Opens a premium checkout and reports its result.
    /// </summary>
    Task<CheckoutResult> BuyPremiumAsync(CancellationToken ct = default);

    /// <summary>Latest product news.</summary>
    Task<NewsItem?> GetLatestNewsAsync(CancellationToken ct = default);

    /// <summary>Sponsor shown in the support area.</summary>
    Task<Sponsor?> GetSponsorAsync(CancellationToken ct = default);

    /// <summary>
    /// Supplementary aggregate usage metrics (install/update/active).
    /// </summary>
    Task SendUsageAsync(UsagePing ping, CancellationToken ct = default);

    /// <summary>
    /// Current public remote config.
    /// </summary>
    Task<RemoteConfig?> GetRemoteConfigAsync(CancellationToken ct = default);
}
