using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Obderel.Core.Tweaks;

/// <summary>One public DNS provider and its two resolvers.</summary>
public sealed record DnsProvider(string Name, string[] Servers);

/// <summary>
/// A provider's median DNS query time.
/// </summary>
public sealed record DnsResult(DnsProvider Provider, double MedianMs);

/// <summary>
/// Find the fastest DNS resolver by actually querying each one, rather than
/// guessing from ping.
///
/// Built on a raw UDP DNS A query rather than
/// <c>System.Net.Dns.GetHostEntryAsync</c>, because the latter resolves through
/// whatever DNS the system is already configured for and so can't actually
/// compare servers against each other. Speaks plain DNS over UDP and doesn't
/// follow truncation (TC) — retrying these names over TCP would needlessly
/// widen what is just a latency measurement; a truncated reply still arrives
/// on the first packet, so it counts as received.
/// </summary>
public static class DnsBenchmark
{
    /// <summary>
    /// The five providers that can be benchmarked; each provider's two
    /// resolvers are its primary and secondary.
    /// </summary>
    public static readonly IReadOnlyList<DnsProvider> Providers =
    [
        new("Cloudflare", ["1.1.1.1", "1.0.0.1"]),
        new("Google", ["8.8.8.8", "8.8.4.4"]),
        new("Quad9", ["9.9.9.9", "149.112.112.112"]),
        new("OpenDNS", ["208.67.222.222", "208.67.220.220"]),
        new("Level3", ["4.2.2.1", "4.2.2.2"])
    ];

    /// Names the benchmark resolves — a mix of general and games' own domains,
    /// since good DNS for games is the point of the exercise.
    private static readonly string[] Names =
        ["www.google.com", "www.cloudflare.com", "epicgames.com", "riotgames.com", "steampowered.com"];

    /// <summary>The provider with the given name (case-insensitive), or <c>null</c> if there is none.</summary>
    public static DnsProvider? Find(string name) =>
        Providers.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Key under which the user's chosen provider name is stored; match it with Find.
    /// </summary>
    public const string ChosenProviderKey = "dns-provider";

    /// <summary>Benchmark every provider and return the ones that answered, fastest-first.</summary>
    public static IReadOnlyList<DnsResult> Run(int rounds = 5, CancellationToken ct = default) =>
        Providers.Select(p => Measure(p, rounds, ct)).OfType<DnsResult>().OrderBy(r => r.MedianMs).ToList();

    /// <summary>
    /// Send one query per round against the provider's primary resolver,
    /// cycling through the fixed names, and collect the round-trip time in
    /// milliseconds. A round that times out or gets no reply just doesn't
    /// contribute a sample. Needs at least <c>max(1, rounds / 2)</c>
    /// successful samples for a result, and reports the median (middle of
    /// an odd count, upper-middle of an even count).
    /// Returns <c>null</c> if the provider never answered often enough.
    /// </summary>
    public static DnsResult? Measure(DnsProvider provider, int rounds = 5, CancellationToken ct = default)
    {
        var samples = new List<double>();
        for (var i = 0; i < rounds; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Only the primary resolver is timed; names cycle, so 5 rounds hit each of the five
            // names once.
            if (Query(provider.Servers[0], Names[i % Names.Length]) is { } ms)
                samples.Add(ms);
        }
        // With 5 rounds at least 2 replies are needed; with 1 round, 1 (the max keeps the floor
        // above zero).
        if (samples.Count < Math.Max(1, rounds / 2)) return null;
        // Upper-middle of an even count: samples 10, 20, 30, 40 give index 2, i.e. 30 ms.
        return new DnsResult(provider, samples.Order().ElementAt(samples.Count / 2));
    }

    /// <summary>The fastest of <see cref="Measure"/>'d providers, or <c>null</c> if none of them answered.</summary>
    public static DnsResult? FindFastest() => Run().FirstOrDefault();

    /// <summary>
    /// One A-record query over UDP port 53 in the raw wire format DNS uses,
    /// returning the round-trip time of an actual matching reply, or
    /// <c>null</c> for a timeout, socket error, or a reply that is too short
    /// or carries the wrong transaction ID.
    /// </summary>
    private static double? Query(string server, string name)
    {
        using var udp = new UdpClient();
        // Milliseconds; a provider slower than this counts as not answering for that round.
        udp.Client.ReceiveTimeout = 1500;
        // A random ID lets a stray or late reply be told apart from the answer to this query.
        var query = BuildQuery(name, (ushort)Random.Shared.Next(ushort.MaxValue));
        // Started before Send so the time covers the full round trip, including the send call.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            udp.Send(query, query.Length, new IPEndPoint(IPAddress.Parse(server), 53));
            IPEndPoint? remote = null;
            var response = udp.Receive(ref remote);
            stopwatch.Stop();
            // Only the first two bytes, the ID, are compared; 12 bytes is the smallest reply that
            // holds a full header.
            return response.Length >= 12 && response[0] == query[0] && response[1] == query[1]
                ? stopwatch.Elapsed.TotalMilliseconds
                : null;
        }
        catch (SocketException)
        {
            // A receive timeout surfaces as SocketException too, so timeouts and unreachable
            // servers both land here.
            return null;
        }
    }

    /// <summary>
    /// A minimal DNS query message: the 12-byte header, then the name
    /// as length-prefixed labels (no compression), then QTYPE=A and
    /// QCLASS=IN.
    /// </summary>
    internal static byte[] BuildQuery(string name, ushort id)
    {
        var bytes = new List<byte>
        {
            (byte)(id >> 8), (byte)id, 0x01, 0x00, // ID + flags: standard query, recursion desired
            0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 // 1 question; 0 answers/authority/additional
        };
        foreach (var label in name.Split('.'))
        {
            // A label's length must fit one byte; names here are short ASCII, so the cast holds.
            bytes.Add((byte)label.Length);
            bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        }
        bytes.AddRange([0x00, 0x00, 0x01, 0x00, 0x01]); // zero-length (root) label terminator; QTYPE=A; QCLASS=IN
        return bytes.ToArray();
    }
}
