/*
 * Decorates another IObderelApi: every member forwards to the wrapped instance, and four of them
 * also record telemetry events around the call. Sign-in, provider sign-in and registration record
 * an event only after the wrapped call returns a result whose Success is true, so a failed or
 * throwing attempt records nothing. Checkout records a start event before the call and a result
 * event after it. Tracking hands its work to the telemetry service, which returns at once when
 * analytics is disabled.
 */
using Obderel.Api;

namespace Obderel.App.Services;

/// <summary>
/// Counts funnel moments by decoration, so neither the credential service nor the fake API has to
/// know telemetry exists.
/// </summary>
public sealed class ObservedApi(IObderelApi inner, TelemetryService telemetry) : IObderelApi
{
	/// <summary>
	/// The session and the premium offer are read straight from the wrapped API on each access,
	/// with nothing cached here.
	/// </summary>
	public UserSession? CurrentSession => inner.CurrentSession;
	public PremiumOffer Premium => inner.Premium;

	public async Task<AuthResult> LoginAsync(string username, string password, bool rememberMe, CancellationToken ct = default)
	{
		AuthResult result = await inner.LoginAsync(username, password, rememberMe, ct).ConfigureAwait(false);
		if (result.Success)
		{
			telemetry.Track(TelemetryEvents.SignIn, new Dictionary<string, string> { ["method"] = "password" });
		}
		return result;
	}

	public async Task<AuthResult> RegisterAsync(string email, string username, string password, CancellationToken ct = default)
	{
		AuthResult result = await inner.RegisterAsync(email, username, password, ct).ConfigureAwait(false);
		if (result.Success)
		{
			telemetry.Track(TelemetryEvents.AccountRegistered, new Dictionary<string, string> { ["method"] = "password" });
		}
		return result;
	}

	/// <summary>
	/// Resuming a stored session records no sign-in event, so only interactive sign-ins are
	/// counted.
	/// </summary>
	public Task<AuthResult> ResumeSessionAsync(CancellationToken ct = default) => inner.ResumeSessionAsync(ct);

	public async Task<AuthResult> LoginWithProviderAsync(LoginMethod provider, bool rememberMe, CancellationToken ct = default)
	{
		AuthResult result = await inner.LoginWithProviderAsync(provider, rememberMe, ct).ConfigureAwait(false);
		if (result.Success)
		{
			// The method property carries the provider's wire string rather than "password", so
			// provider sign-ins are told apart from password ones.
			telemetry.Track(TelemetryEvents.SignIn, new Dictionary<string, string> { ["method"] = provider.ToWireString() });
		}
		return result;
	}
	public Task RequestPasswordResetAsync(string email, CancellationToken ct = default) => inner.RequestPasswordResetAsync(email, ct);
	public Task LogoutAsync() => inner.LogoutAsync();
	public Task<long> GetOwnedMaskAsync(CancellationToken ct = default) => inner.GetOwnedMaskAsync(ct);
	public Task<long> GetEnabledMaskAsync(CancellationToken ct = default) => inner.GetEnabledMaskAsync(ct);
	public Task SetEnabledMaskAsync(long mask, CancellationToken ct = default) => inner.SetEnabledMaskAsync(mask, ct);
	public Task<bool> IsNewUserAsync(CancellationToken ct = default) => inner.IsNewUserAsync(ct);
	public Task CompleteOnboardingAsync(CancellationToken ct = default) => inner.CompleteOnboardingAsync(ct);

	public async Task<CheckoutResult> BuyPremiumAsync(CancellationToken ct = default)
	{
		// This is tracked before the call, so a checkout whose wrapped call throws still counts as
		// started but gets no result event.
		telemetry.Track(TelemetryEvents.CheckoutStarted);
		CheckoutResult result = await inner.BuyPremiumAsync(ct).ConfigureAwait(false);
		// The status, never a URL or token: a purchase result names nothing personal.
		telemetry.Track(TelemetryEvents.CheckoutResult,
			new Dictionary<string, string> { ["result"] = result.Status.ToString().ToLowerInvariant() });
		return result;
	}
	public Task<NewsItem?> GetLatestNewsAsync(CancellationToken ct = default) => inner.GetLatestNewsAsync(ct);

	public Task<Sponsor?> GetSponsorAsync(CancellationToken ct = default) => inner.GetSponsorAsync(ct);
	public Task SendUsageAsync(UsagePing ping, CancellationToken ct = default) => inner.SendUsageAsync(ping, ct);
	public Task<RemoteConfig?> GetRemoteConfigAsync(CancellationToken ct = default) => inner.GetRemoteConfigAsync(ct);
}
