using System.Collections.Concurrent;

namespace Obderel.Stubs;

/// <summary>
/// Everything the stand-in remembers, in memory. Tests reach it in-process; nothing over HTTP
/// can mark an account paid.
/// </summary>
public sealed class StubState
{
    public sealed class Account
    {
        public required string Username { get; init; }
        public string Email { get; init; } = "";
        public string Password { get; init; } = "";
        public string? DisplayName { get; init; }
        public long Owned { get; set; }
        public long Enabled { get; set; }
        public bool Onboarded { get; set; }
    }

    public ConcurrentDictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, string> Sessions { get; } = new();
    public ConcurrentDictionary<string, byte> Nonces { get; } = new();
    public ConcurrentQueue<string> ResetRequests { get; } = new();
    public ConcurrentDictionary<string, string?> ProviderLogins { get; } = new();
    public ConcurrentDictionary<string, (string Username, string Status)> Checkouts { get; } = new();
    public ConcurrentQueue<string> UsagePings { get; } = new();

    public string Price { get; set; } = "$9.99";
    public object? News { get; set; }
    public object? Sponsor { get; set; }
    public object? Config { get; set; }

    /// <summary>Bit 62 of the owned mask: Premium.</summary>
    public const int PremiumBit = 62;

    /// <summary>The billing stand-in never takes a payment; only a test marks a checkout paid.</summary>
    public void MarkPaid(string checkoutId)
    {
        var (username, _) = Checkouts[checkoutId];
        Checkouts[checkoutId] = (username, "completed");
        Accounts[username].Owned |= 1L << PremiumBit;
    }

    /// <summary>The buyer closed the checkout page: no payment.</summary>
    public void CancelCheckout(string checkoutId) => Checkouts[checkoutId] = (Checkouts[checkoutId].Username, "cancelled");

    // Telemetry
    public sealed record Instance(string Key, string Channel, string Version);
    public ConcurrentDictionary<string, Instance> Instances { get; } = new();
    public ConcurrentDictionary<string, (string InstanceId, string Name)> Events { get; } = new();
    public ConcurrentDictionary<string, string> Links { get; } = new();
    public bool TelemetryEnabled { get; set; } = true;
    public bool RateLimited { get; set; }

    // Partner Center
    public Dictionary<string, (string Secret, string Tenant)> StoreClients { get; } = new();
    public ConcurrentDictionary<string, byte> StoreTokens { get; } = new();
    public Dictionary<string, List<(DateOnly Date, long Count)>> Acquisitions { get; } = new();
    public int PageSize { get; set; } = 100;
}
