namespace Obderel.Api;

/// <summary>
/// Where the client talks to and how it signs: the API base URL, the request-signing key, the
/// telemetry base URL and the per-request timeout.
/// </summary>
public sealed record ApiOptions(string BaseUrl, string SigningKey, string TelemetryBaseUrl, TimeSpan Timeout);

/// <summary>
/// The signed-in account without its token: what the app may show.
/// </summary>
public sealed record UserSession(string Username, string? DisplayName, LoginMethod Method)
{
    /// <summary>The display name when the server sent one, else the username.</summary>
    public string Name => string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName;
}

/// <summary>
/// How a sign-in ended. <see cref="Error"/> is the sentence to show when it failed.
/// </summary>
public sealed record AuthResult(bool Success, string? Error = null);

/// <summary>The Premium offer, with its price as the server words it.</summary>
public sealed record PremiumOffer(string PriceText);

/// <summary>How a checkout ended. It never carries a URL or token.</summary>
public sealed record CheckoutResult(CheckoutStatus Status, string? Error = null);

/// <summary>The latest product news.</summary>
public sealed record NewsItem(string Title, string Body, string? LinkUrl, DateTimeOffset? PublishedAt);

/// <summary>The sponsor shown in the support area.</summary>
public sealed record Sponsor(string Name, string Text, string? LinkUrl);

/// <summary>
/// The public remote config. The default value pauses nothing, has no notice and disables no
/// tweak.
/// </summary>
public sealed record RemoteConfig(bool ApplyingPaused = false, string? Notice = null, IReadOnlyCollection<int>? PausedTweaks = null)
{
    /// <summary>Whether the server has paused this one tweak.</summary>
    public bool IsDisabled(int tweakId) => PausedTweaks?.Contains(tweakId) ?? false;
}

/// <summary>
/// A failure the server reported. The message is a sentence for the user.
/// </summary>
public sealed class ApiException(string message) : Exception(message);
