using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obderel.Api;

/// <summary>One telemetry event as the server wants it: every envelope field first-class, event
/// specifics in <c>props</c> - exactly the wire shape of <c>POST /batch</c>, so the queue stores the
/// thing it sends. The envelope fields the server would otherwise have to infer are explicit:
/// <c>uid</c> (the client's idempotency key, a GUID), <c>ts</c> (when the event HAPPENED - captured at
/// creation, not at delivery: a queued event may go out days later and still carry its true time),
/// and <c>v</c> (the app version at occurrence). <c>os</c> and <c>channel</c> stay off
/// individual events.</summary>
public sealed record TelemetryEvent(
    [property: JsonPropertyName("uid")] string Uid,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("ts")] long Ts,
    [property: JsonPropertyName("v")] string V,
    [property: JsonPropertyName("props"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<string, string>? Props = null)
{
    /// <summary>Build an event stamped with a fresh GUID idempotency key and the event time.</summary>
    public static TelemetryEvent Create(string name, string version, DateTimeOffset at, Dictionary<string, string>? props = null)
        => new(Guid.NewGuid().ToString(), name, at.ToUnixTimeMilliseconds(), version, props);
}

/// <summary>
/// The reporter's identity and pairing state (<c>telemetry.json</c>). The instance credential is born
/// at first run: 32 hex <c>InstanceId</c> + 43-char base64url key, presented with every authenticated
/// call (<c>X-Instance-*</c>).
/// </summary>
public sealed class TelemetryState
{
    public string InstanceId { get; set; } = "";
    public string Key { get; set; } = "";
    public bool Registered { get; set; }
    /// <summary>Last app version seen - the seam for <c>install</c>/<c>update</c> detection.</summary>
    public string? LastVersion { get; set; }
    /// <summary>Last day a <c>daily_active</c> was recorded - one event per UTC day the app runs.</summary>
    public DateOnly? LastActiveDay { get; set; }
    /// <summary>First optimization apply already produced its <c>activation</c> event.</summary>
    public bool Activated { get; set; }
    /// <summary>The activation link was already claimed: nothing should ever call it again.</summary>
    public bool LinkHandled { get; set; }
    /// <summary>First optimization apply has happened, but its one-time attribution link is still
    /// open.</summary>
    public bool LinkPending { get; set; }

    /// <summary>A fresh 43-char base64url key (32 bytes of CSPRNG).</summary>
    public static string NewKey()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A fresh 32-hex device identity for an enrollment with nothing to migrate from.</summary>
    public static string NewInstanceId() => Guid.NewGuid().ToString("N");

    /// <summary>Load <c>telemetry.json</c>; when absent or corrupt, mint a fresh identity that REUSES
    /// the install id and the seams from the usage file - an existing user keeps one anonymous
    /// identity across the new file.</summary>
    /// <param name="usage">The usage journal supplying the continuity seams (install id, last version,
    /// last active day). A corrupt <c>usage.json</c> yields empty seams - the enrollment then mints a
    /// fresh install id and detects its own first run.</param>
    public static TelemetryState Load(string path, UsageState? usage)
    {
        // Usage must be supplied even when telemetry.json is valid, so the null-conditional reads
        // below never see null.
        ArgumentNullException.ThrowIfNull(usage);
        try
        {
            if (File.Exists(path)
                && JsonSerializer.Deserialize<TelemetryState>(File.ReadAllText(path)) is { InstanceId.Length: 32, Key.Length: >= 43 } saved)
                return saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new TelemetryState
        {
            InstanceId = usage?.InstallId is { Length: 32 } install ? install : NewInstanceId(),
            Key = NewKey(),
            LastVersion = usage?.ReportedVersion,
            LastActiveDay = usage?.ReportedDay,
        };
    }

    public static void Save(string path, TelemetryState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state));
        // The temp-file move replaces telemetry.json in one step, so a crash never leaves a
        // half-written credential file.
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>
/// The lifecycle events the launch detects: <c>install</c> + <c>first_launch</c> (fresh identity),
/// <c>update</c> (version seam in <see cref="TelemetryState.LastVersion"/>),
/// <c>app_start</c> (every launch), <c>daily_active</c> (UTC day seam). Pure and seam-driven like
/// <see cref="UsageTracker.Next"/> so every branch is unit-testable - given identical state and
/// arguments the exact same events &amp; ORDER are produced: <c>install</c> (its <c>setup</c> prop
/// carries the install kind), then <c>first_launch</c> on a fresh identity, else <c>update</c>
/// (<c>props.from</c>) at a version change, then <c>app_start</c> every launch, then
/// <c>daily_active</c> for a new UTC day. The caller owns delivery (queue + batch).
/// </summary>
public static class TelemetryLifecycle
{
    public static List<TelemetryEvent> OnLaunch(TelemetryState state, string version, DateTimeOffset now, string? setup)
    {
        ArgumentNullException.ThrowIfNull(state);
        var events = new List<TelemetryEvent>();
        // The seam copied from usage.json decides first run: an identity rebuilt from an existing
        // usage file keeps its LastVersion and emits no install event.
        if (state.LastVersion is null)
        {
            // A brand-new identity here has NO continuity: it is genuinely a first run.
            events.Add(TelemetryEvent.Create(TelemetryEvents.Install, version, now,
                new Dictionary<string, string> { ["setup"] = setup ?? "unknown" }));
            events.Add(TelemetryEvent.Create(TelemetryEvents.FirstLaunch, version, now));
        }
        else if (state.LastVersion != version)
        {
            events.Add(TelemetryEvent.Create(TelemetryEvents.Update, version, now,
                new Dictionary<string, string> { ["from"] = state.LastVersion }));
        }
        events.Add(TelemetryEvent.Create(TelemetryEvents.AppStart, version, now));
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        // Days are compared in UTC, so a launch just after local midnight may still fall on the
        // same day as the previous one.
        if (state.LastActiveDay != today)
            events.Add(TelemetryEvent.Create(TelemetryEvents.DailyActive, version, now));
        // The seams are updated in memory only; the caller must save the state, or the next launch
        // will repeat install, update or daily_active.
        state.LastVersion = version;
        state.LastActiveDay = today;
        return events;
    }

    /// <summary><c>optimization_applied</c> on every apply (props <c>opt</c>), plus the one-time
    /// <c>activation</c> (same props) - "the app was actually used". Both events carry the
    /// given time.</summary>
    public static List<TelemetryEvent> OnOptimizationApplied(TelemetryState state, string version, DateTimeOffset now, int optimizationId)
    {
        ArgumentNullException.ThrowIfNull(state);
        var props = new Dictionary<string, string> { ["opt"] = optimizationId.ToString(CultureInfo.InvariantCulture) };
        var events = new List<TelemetryEvent> { TelemetryEvent.Create(TelemetryEvents.OptimizationApplied, version, now, props) };
        if (!state.Activated)
        {
            state.Activated = true;
            // The activation event gets its own copy of props so the two events never share one
            // dictionary.
            events.Add(TelemetryEvent.Create(TelemetryEvents.Activation, version, now, new Dictionary<string, string>(props)));
        }
        return events;
    }
}

/// <summary>
/// The reporter's durable offline journal (<c>telemetry-queue.jsonl</c>): newline-delimited events
/// awaiting delivery - FIFO by production time, survives restarts, bounded by the oldest-first cap.
/// Idempotency lives on the WIRE: the server dedupes by the client <c>uid</c> GUID, which is why an
/// event is never deleted on send - it stays until removed by <c>uid</c>.
/// Thread-safe (one internal lock - all entry points).
/// </summary>
public sealed class TelemetryQueue
{
    private readonly Lock _gate = new();

    /// <summary>
    /// Capacity must be at least 1: Enqueue keeps Capacity - 1 events plus the gap record, so a
    /// capacity of 500 holds 499 real events and one telemetry_dropped.
    /// </summary>
    public TelemetryQueue(string path, int capacity = 500) { Capacity = capacity; Path = path; }

    public int Capacity { get; }
    public string Path { get; }

    /// <summary>Enqueue events; at the cap the oldest drop first - and the queue leaves a gap record:
    /// one leading <c>telemetry_dropped</c> event carrying <c>props.count</c>, the total events dropped
    /// so far (accumulating any existing one), so a lossy journal is itself visible in
    /// the pipeline.</summary>
    public void Enqueue(IEnumerable<TelemetryEvent> events, string version)
    {
        lock (_gate)
        {
            // Each call rewrites the whole file from a fresh read under the lock, so concurrent
            // Enqueue and Remove calls cannot interleave half-written journals.
            var all = ReadAll();
            all.AddRange(events);
            if (all.Count > Capacity)
            {
                // Existing gap records are folded into the new one before they are stripped, so
                // the count only grows: a prior count of 7 plus 4 dropped now gives count 11.
                var prior = all.Where(e => e.Name == TelemetryEvents.Dropped)
                    .Sum(e => int.TryParse(e.Props?.GetValueOrDefault("count"), out var n) ? n : 0);
                var kept = all.Where(e => e.Name != TelemetryEvents.Dropped).ToList();
                // Example: capacity 500, 498 queued plus 5 new with no prior gap record gives 503
                // kept, so drop = 503 - 499 = 4 and 499 survive behind the new gap record.
                var drop = kept.Count - (Capacity - 1);
                all = kept.Skip(drop).ToList();
                // The gap record goes to the front so the lossy stretch is reported ahead of the
                // surviving events; it is stamped with the current time, not with the time of any
                // dropped event.
                all.Insert(0, TelemetryEvent.Create(TelemetryEvents.Dropped, version, DateTimeOffset.UtcNow,
                    new Dictionary<string, string> { ["count"] = (drop + prior).ToString(CultureInfo.InvariantCulture) }));
            }
            WriteAll(all);
        }
    }

    /// <summary>Up to <paramref name="max"/> events oldest-first - a batch. Nothing is removed
    /// here.</summary>
    public IReadOnlyList<TelemetryEvent> Peek(int max)
    {
        lock (_gate) return ReadAll().Take(max).ToList();
    }

    /// <summary>Events currently awaiting delivery - O(events).</summary>
    public int Count { get { lock (_gate) return ReadAll().Count; } }

    /// <summary>Remove events by their wire uids, keeping the REST in their journal order.
    /// Unknown uids are a no-op.</summary>
    public void Remove(IEnumerable<string> uids)
    {
        // The set is built outside the lock, so enumerating the caller's sequence never runs while
        // other callers are blocked.
        var gone = uids.ToHashSet(StringComparer.Ordinal);
        // Removal is by uid, not by position: events enqueued after the batch was peeked stay in
        // place, and a uid sent twice is dropped only once.
        lock (_gate) WriteAll(ReadAll().Where(e => !gone.Contains(e.Uid)).ToList());
    }

    /// <summary>Privacy toggle off and uninstall: the journal goes. A concurrent <see cref="Enqueue"/>
    /// recreates the file - never a crash.</summary>
    public void Clear()
    {
        lock (_gate)
            try { File.Delete(Path); }
            // A failed delete is silently ignored.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
    }

    // A missing or unreadable file: the journal is best-effort, so an IOException here must degrade
    // to "no events", never escape into the caller.
    private List<TelemetryEvent> ReadAll()
    {
        var events = new List<TelemetryEvent>();
        try
        {
            if (!File.Exists(Path)) return events;
            foreach (var line in File.ReadLines(Path))
            {
                if (line.Length == 0) continue;
                try
                {
                    // A line that parses but has an empty uid or name is dropped as well, because
                    // Remove matches on uid and the server dedupes on it.
                    if (JsonSerializer.Deserialize<TelemetryEvent>(line) is { Uid.Length: > 0, Name.Length: > 0 } ev)
                        events.Add(ev);
                }
                catch (JsonException) { /* corrupt line: skip, drain continues */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* unreadable: empty */ }
        return events;
    }

    private void WriteAll(List<TelemetryEvent> events)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var tmp = Path + ".tmp";
        var sb = new StringBuilder();
        foreach (var ev in events)
            sb.Append(JsonSerializer.Serialize(ev)).Append('\n');
        File.WriteAllText(tmp, sb.ToString());
        // Writing to a temp file and moving it over the journal means a crash mid-write leaves the
        // old journal whole rather than a truncated one.
        File.Move(tmp, Path, overwrite: true);
    }
}

/// <summary>
/// The live wire for the four endpoints. POST-only: <c>/register</c>, <c>/batch</c>, <c>/link</c>,
/// <c>/privacy/delete</c>. Every outcome - ok, rate-limited, rejected, unavailable -
/// is a value, never an exception; the caller decides drain/back-off from it
/// (see <see cref="TelemetryBackoff"/>). Authenticated calls carry the instance credential
/// (<c>X-Instance-Id</c>/<c>X-Instance-Key</c>); the base URL is given to the constructor.
/// Thread-safe (one shared HttpClient).
/// </summary>
public sealed class TelemetryTransport
{
    // Wire names are lowerCamelCase.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private HttpClient http;
    private string baseUrl;
    private TimeSpan timeout;

    public TelemetryTransport(HttpClient http, string baseUrl, TimeSpan timeout)
    {
        this.http = http;
        this.baseUrl = baseUrl;
        this.timeout = timeout;
    }

    /// <summary><c>POST /register</c> - the idempotent birth of an identity. Returns the outcome plus
    /// the reply's <c>firstRunLink</c> value: the server DECIDES whether this instance gets the one-time
    /// attribution link.</summary>
    public async Task<(TelemetryOutcome Outcome, bool FirstRunLink)> RegisterAsync(
        TelemetryState state, string channel, string version, string os, CancellationToken ct)
    {
        var (outcome, body) = await PostAsync("/register", new { instanceId = state.InstanceId, key = state.Key, channel, version, os }, auth: null, ct).ConfigureAwait(false);
        if (outcome != TelemetryOutcome.Ok)
            return (outcome, false);
        // 200 with enabled:false - the server kill switch answers 200, not an error status:
        // parse it so the Disabled backoff fires and no link is attempted.
        if (!Read(body!, "enabled", out bool enabled) || !enabled)
            return (TelemetryOutcome.Disabled, false);
        return (TelemetryOutcome.Ok, Read(body!, "firstRunLink", out bool link) && link);
    }

    /// <summary><c>POST /batch</c>: uid dedupe makes resends safe (idempotent). A 200 whose body says
    /// <c>enabled:false</c> (the server kill switch - it answers 200) resolves to
    /// <see cref="TelemetryOutcome.Disabled"/> so the "switched off" backoff (6 h) fires instead of
    /// the regular polling.</summary>
    public async Task<TelemetryOutcome> SendAsync(
        TelemetryState state, IReadOnlyList<TelemetryEvent> events, CancellationToken ct)
    {
        var (outcome, body) = await PostAsync("/batch", new { events }, state, ct).ConfigureAwait(false);
        // The kill switch is applied only when the body explicitly says enabled:false; a 200 with
        // no readable body still counts as Ok, so the batch is removed.
        if (outcome == TelemetryOutcome.Ok && Read(body!, "enabled", out bool enabled) && !enabled)
            return TelemetryOutcome.Disabled;
        return outcome;
    }

    /// <summary><c>POST /link</c> (instance): mint a one-time attribution URL the user opens in a
    /// browser. Returns the URL, or <c>null</c> on any non-Ok outcome, a malformed reply or a URL
    /// off the expected host.</summary>
    public async Task<string?> RequestLinkAsync(TelemetryState state, CancellationToken ct)
    {
        var (outcome, body) = await PostAsync("/link", new { }, state, ct).ConfigureAwait(false);
        if (outcome != TelemetryOutcome.Ok || body is null)
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String
                && Uri.TryCreate(u.GetString(), UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && (uri.Host == "vendor.example" || uri.Host.EndsWith(".vendor.example", StringComparison.Ordinal)))
                return uri.AbsoluteUri; // never open an arbitrary host: refuse anything off the real surface
        }
        catch (JsonException) { /* a malformed reply: no link to give */ }
        return null;
    }

    /// <summary><c>POST /privacy/delete</c> - the server's own erasure of this instance's data.</summary>
    public async Task<TelemetryOutcome> DeleteAsync(TelemetryState state, CancellationToken ct)
        => (await PostAsync("/privacy/delete", new { }, state, ct).ConfigureAwait(false)).Outcome;

    /// <summary>One request: the mapped outcome plus the reply body.</summary>
    private async Task<(TelemetryOutcome Outcome, string? Body)> PostAsync(string path, object payload, TelemetryState? auth, CancellationToken ct)
    {
        try
        {
            // The linked source adds the per-request timeout on top of the caller's token; either
            // one firing ends up as Unavailable through the catch below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + path)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload, Json), Encoding.UTF8, "application/json"),
            };
            if (auth is not null)
            {
                req.Headers.Add("X-Instance-Id", auth.InstanceId);
                req.Headers.Add("X-Instance-Key", auth.Key);
            }
            using var res = await http.SendAsync(req, cts.Token).ConfigureAwait(false);
            // The body is read for every status, so callers get it even on non-2xx replies; only
            // the 2xx paths parse it.
            var body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            return (Map(res.StatusCode), body);
        }
        // Server down / DNS failure / timeout / cancellation -> Unavailable; the queue keeps the
        // events and resends them later (idempotent uid).
        // OperationCanceledException also covers TaskCanceledException.
        catch (Exception ex) when (ex is HttpRequestException
            or OperationCanceledException
            or InvalidOperationException)
        {
            return (TelemetryOutcome.Unavailable, null);
        }
    }

    /// <summary>Wire status -> outcome: 2xx -> <c>Ok</c> (the in-band <c>enabled:false</c> kill
    /// switch is applied by the callers that read <c>/register</c> and <c>/batch</c> replies);
    /// 4xx -> the specific cases; 5xx, 429, 3xx, 1xx and anything unknown -> Unavailable (a
    /// captive-portal 3xx or a 1xx is not a working server). Timeout/refused/DNS are the caller's
    /// catch, since HttpClient throws rather than returning them as statuses. Internal for unit
    /// tests.</summary>
    internal static TelemetryOutcome Map(System.Net.HttpStatusCode code) => (int)code switch
    {
        >= 200 and < 300 => TelemetryOutcome.Ok,
        409 => TelemetryOutcome.Conflict,
        401 => TelemetryOutcome.Unauthorized,
        404 => TelemetryOutcome.Unknown,
        400 or 413 or 422 => TelemetryOutcome.Rejected,
        _ => TelemetryOutcome.Unavailable, // 5xx, 429, 3xx/1xx, and anything unknown from a completed exchange
    };

    /// <summary>Read one top-level boolean property out of a reply body; <c>false</c> when the body
    /// is empty or not JSON, or the property is absent or not a boolean.</summary>
    private static bool Read(string body, string name, out bool value)
    {
        value = false;
        if (string.IsNullOrEmpty(body))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty(name, out var el)
                && el.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                value = el.GetBoolean();
                return true;
            }
        }
        catch (JsonException) { }
        return false;
    }
}

/// <summary>
/// Next-tick timing: ok with more queued -> 20 s; ok with the queue drained -> 15 min;
/// kill switch -> 6 h; any other outcome -> exponential 1 min x 2^n, capped at 6 h. Consumers just
/// sleep the returned span between ticks.
/// </summary>
public static class TelemetryBackoff
{
    public static readonly TimeSpan Busy = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan Idle = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan Max = TimeSpan.FromHours(6);

    // The whole exponential ladder lives HERE: failures back off exponentially up to 6 h,
    // Disabled (the kill switch) polls at the cap.
    public static TimeSpan After(TelemetryOutcome outcome, int consecutiveFailures, bool moreQueued) => outcome switch
    {
        TelemetryOutcome.Ok => moreQueued ? Busy : Idle,
        TelemetryOutcome.Disabled => Max, // kill switch on: check again at cap
        _ => Backoff(consecutiveFailures),
    };

    private static TimeSpan Backoff(int consecutiveFailures)
    {
        // The shift is clamped to 16 so the tick arithmetic can never overflow; the Min then
        // caps the delay at Max.
        var exp = Math.Clamp(consecutiveFailures - 1, 0, 16);
        // Example: the 1st failure gives 1 min, the 4th gives 8 min, and from the 10th on 1 min x
        // 512 exceeds 6 h, so the result stays at Max; 0 failures also gives 1 min.
        return TimeSpan.FromTicks(Math.Min(Max.Ticks, TimeSpan.FromMinutes(1).Ticks << exp));
    }
}
