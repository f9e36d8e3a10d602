using Obderel.Api;

namespace Obderel.App.Services;

/// <summary>
/// The offline demo account (<c>--demo</c>): every call is answered from memory. Any username of
/// three or more characters and any password sign in, nothing is saved for the next launch, and
/// checkout is simulated: no payment is taken, so Premium stays locked.
/// </summary>
public sealed class DemoApi : IObderelApi
{
	private long _enabled;
	private bool _onboarded;

	public UserSession? CurrentSession { get; private set; }

	public PremiumOffer Premium { get; } = new("$9.99");

	public Task<AuthResult> LoginAsync(string username, string password, bool rememberMe, CancellationToken ct = default)
		=> Task.FromResult(SignIn(username, password, LoginMethod.Default));

	public Task<AuthResult> RegisterAsync(string email, string username, string password, CancellationToken ct = default)
		=> Task.FromResult(SignIn(username, password, LoginMethod.Default));

	/// <summary>A demo session is never remembered.</summary>
	public Task<AuthResult> ResumeSessionAsync(CancellationToken ct = default) => Task.FromResult(new AuthResult(false));

	public async Task<AuthResult> LoginWithProviderAsync(LoginMethod provider, bool rememberMe, CancellationToken ct = default)
	{
		// A moment's wait stands in for the browser, and can be cancelled like it.
		await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
		CurrentSession = new UserSession(provider + " player", null, provider);
		return new AuthResult(true);
	}

	public Task RequestPasswordResetAsync(string email, CancellationToken ct = default) => Task.CompletedTask;

	public Task LogoutAsync()
	{
		CurrentSession = null;
		return Task.CompletedTask;
	}

	/// <summary>The demo account owns nothing: free optimizations only.</summary>
	public Task<long> GetOwnedMaskAsync(CancellationToken ct = default) => Task.FromResult(0L);

	public Task<long> GetEnabledMaskAsync(CancellationToken ct = default) => Task.FromResult(_enabled);

	public Task SetEnabledMaskAsync(long mask, CancellationToken ct = default)
	{
		_enabled = mask;
		return Task.CompletedTask;
	}

	public Task<bool> IsNewUserAsync(CancellationToken ct = default) => Task.FromResult(!_onboarded);

	public Task CompleteOnboardingAsync(CancellationToken ct = default)
	{
		_onboarded = true;
		return Task.CompletedTask;
	}

	public async Task<CheckoutResult> BuyPremiumAsync(CancellationToken ct = default)
	{
		await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
		return new CheckoutResult(CheckoutStatus.Failed, "Demo mode: checkout is simulated and no payment is taken, so Premium stays locked.");
	}

	public Task<NewsItem?> GetLatestNewsAsync(CancellationToken ct = default)
		=> Task.FromResult<NewsItem?>(new NewsItem("Obderel 9.9.9",
			"This is the demo's news: in the real app the latest release notes show here.", null, DateTimeOffset.Now.AddDays(-2)));

	public Task<Sponsor?> GetSponsorAsync(CancellationToken ct = default)
		=> Task.FromResult<Sponsor?>(new Sponsor("Demo sponsor", "Sponsors keep the free plan free.", null));

	public Task SendUsageAsync(UsagePing ping, CancellationToken ct = default) => Task.CompletedTask;

	public Task<RemoteConfig?> GetRemoteConfigAsync(CancellationToken ct = default) => Task.FromResult<RemoteConfig?>(new RemoteConfig());

	private AuthResult SignIn(string username, string password, LoginMethod method)
	{
		if (username.Trim().Length < 3 || password.Length == 0)
		{
			return new AuthResult(false, "Demo mode: any username of 3 or more characters and any password works.");
		}
		CurrentSession = new UserSession(username.Trim(), null, method);
		return new AuthResult(true);
	}
}
