using System.Text.Json.Nodes;

namespace Link.Core.Analytics;

/// <summary>What the engine is built with.</summary>
public sealed class AnalyticsOptions
{
    public required EventCatalog Catalog { get; init; }
    public required AnalyticsQueue Queue { get; init; }
    public required PostHogClient Client { get; init; }
    public required RegionResolver Region { get; init; }
    public required AnalyticsEndpoints Endpoints { get; init; }
    /// <summary>Whether reports are on right now; read on every event.</summary>
    public required Func<bool> Enabled { get; init; }
    public required Func<string> DistinctId { get; init; }
    public required Func<JsonObject> CommonProperties { get; init; }
    public Func<string?>? SessionId { get; init; }
    /// <summary>Person properties to set once, handed over with the next event.</summary>
    public Func<JsonObject?>? PendingSet { get; init; }
    public required Action<string> Log { get; init; }
    public bool Verbose { get; init; }
}

/// <summary>One line of the live-data log: an event and what became of it.</summary>
public sealed record AnalyticsRecent(string Event, DateTime TimestampUtc, string Status, string Properties);

/// <summary>Takes events into the durable outbox and sends them in batches to the capture host of the user's
/// region. Events wait up to <see cref="BatchEvery"/>; a problem event, or any event of an urgent session (the
/// first launch ever), is sent within a second. Nothing is taken while reports are off, for a name outside the
/// catalog, or when the build has no keys.</summary>
public sealed class AnalyticsEngine : IDisposable
{
    static readonly TimeSpan BatchEvery = TimeSpan.FromSeconds(30);
    static readonly TimeSpan UrgentAfter = TimeSpan.FromSeconds(1);
    const int BatchSize = 100;
    const int RecentKept = 200;

    readonly AnalyticsOptions _o;
    readonly object _gate = new();
    readonly LinkedList<AnalyticsRecent> _recent = new();
    readonly Dictionary<string, LinkedListNode<AnalyticsRecent>> _recentByUuid = new();
    readonly HashSet<string> _sentUuids = new();
    readonly SemaphoreSlim _wake = new(0);
    readonly SemaphoreSlim _sending = new(1, 1);
    readonly CancellationTokenSource _stop = new();
    volatile bool _urgentPending;
    Task? _loop;

    public AnalyticsEngine(AnalyticsOptions options) => _o = options;

    public AnalyticsEndpoints Endpoints => _o.Endpoints;

    /// <summary>Every event of this session takes the urgent path.</summary>
    public bool UrgentSession { get; set; }

    public void Start() => _loop ??= Task.Run(SendLoop);

    /// <summary>Takes one event; true only when it is in the outbox. Callbacks of the options run here, on the
    /// caller's thread and outside the engine's lock, since callers may hold their own.</summary>
    public bool Track(string name, JsonObject? props = null, DateTime? at = null, string? sessionId = null,
        bool problem = false, JsonObject? superProperties = null, string? uuid = null)
    {
        var when = (at ?? DateTime.UtcNow).ToUniversalTime();
        var text = props?.ToJsonString() ?? "{}";
        if (AnalyticsMode.Off || !_o.Enabled()) { Note(name, when, "off", text); return false; }
        if (!_o.Catalog.Contains(name)) { Note(name, when, "refused", text); _o.Log($"event {name} is not in the catalog: refused"); return false; }
        if (_o.Endpoints.DomesticKey is null && _o.Endpoints.OverseasKey is null) { Note(name, when, "no keys", text); return false; }
        if (uuid is not null)
            lock (_gate) if (_sentUuids.Contains(uuid) || _o.Queue.Contains(uuid)) return false;

        var properties = _o.CommonProperties();
        if (props is not null) foreach (var (k, v) in props) properties[k] = v?.DeepClone();
        properties["distinct_id"] = _o.DistinctId();
        if ((sessionId ?? _o.SessionId?.Invoke()) is { } sid) properties["$session_id"] = sid;
        if (superProperties is not null) properties["$set_once"] = superProperties.DeepClone();
        if (_o.PendingSet?.Invoke() is { } set) properties["$set"] = set;
        var id = uuid ?? Guid.NewGuid().ToString();
        _o.Queue.Append(new JsonObject
        {
            ["event"] = name,
            ["properties"] = properties,
            ["timestamp"] = when.ToString("o"),
            ["uuid"] = id,
        });
        Note(name, when, "queued", text, id);
        if (_o.Verbose) _o.Log($"event {name} {text}");
        if (problem || UrgentSession) { _urgentPending = true; _wake.Release(); }
        return true;
    }

    /// <summary>Reports were switched: when they went off, what waits in the outbox is dropped unsent.</summary>
    public void OnEnabledChanged()
    {
        if (AnalyticsMode.Off || !_o.Enabled())
        {
            var n = _o.Queue.Count;
            _o.Queue.Clear();
            if (n > 0) _o.Log($"reports off: {n} queued event(s) dropped");
        }
        else _wake.Release();
    }

    /// <summary>Events the full outbox pushed out since the last call.</summary>
    public int TakeDropped() => _o.Queue.TakeDropped();

    /// <summary>Sends what is queued, returning within about <paramref name="budget"/> even if a send hangs.</summary>
    public async Task FlushAsync(TimeSpan budget)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        cts.CancelAfter(budget);
        var send = SendAllAsync(cts.Token);
        await Task.WhenAny(send, Task.Delay(budget));
    }

    public IEnumerable<AnalyticsRecent> Recent()
    {
        lock (_gate) return _recent.Reverse().ToList();
    }

    void Note(string name, DateTime at, string status, string props, string? uuid = null)
    {
        lock (_gate)
        {
            var node = _recent.AddLast(new AnalyticsRecent(name, at, status, props));
            if (uuid is not null) _recentByUuid[uuid] = node;
            while (_recent.Count > RecentKept)
            {
                _recent.RemoveFirst();
                foreach (var k in _recentByUuid.Where(kv => kv.Value.List is null).Select(kv => kv.Key).ToList()) _recentByUuid.Remove(k);
            }
        }
    }

    async Task SendLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await _wake.WaitAsync(BatchEvery, _stop.Token);
                // Urgent events still wait a moment, so a burst leaves as one batch.
                if (_urgentPending) await Task.Delay(UrgentAfter, _stop.Token);
                _urgentPending = false;
                await SendAllAsync(_stop.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { _o.Log("send failed: " + ex.Message); }
        }
    }

    async Task SendAllAsync(CancellationToken ct)
    {
        if (AnalyticsMode.Off || !_o.Enabled() || _o.Endpoints.For(_o.Region.Region) is not { } endpoint) return;
        await _sending.WaitAsync(ct);
        try
        {
            while (_o.Queue.Peek(BatchSize) is { Count: > 0 } batch)
            {
                bool ok;
                try { ok = await _o.Client.SendBatchAsync(endpoint.Host, endpoint.Key, batch, ct); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { ok = false; }
                if (!ok) { _o.Log($"batch of {batch.Count} not taken by {endpoint.Host}; kept for later"); return; }
                var uuids = batch.Select(e => (string)e["uuid"]!).ToList();
                _o.Queue.Remove(uuids);
                lock (_gate)
                {
                    foreach (var u in uuids)
                    {
                        _sentUuids.Add(u);
                        if (_recentByUuid.Remove(u, out var node)) node.Value = node.Value with { Status = "sent" };
                    }
                }
            }
        }
        finally { _sending.Release(); }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
