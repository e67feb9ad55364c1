using System.Text.Json.Nodes;

namespace Link.Core.Analytics;

/// <summary>Usage sessions: a session is open while the user has the hub's window in front of them or an XR
/// session runs. It ends when both are gone at a heartbeat, or when the PC has had no input for
/// <see cref="IdleLimit"/> outside XR, or when the hub quits. The tracker emits <c>app:session_start</c>,
/// <c>app:session_end</c> and, at the end of a session that browsed, <c>browse:usage_summary</c>. Not
/// thread-safe: its owner calls it under one lock.</summary>
public sealed class SessionTracker
{
    public static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(30);

    readonly Action<string, JsonObject, DateTime, string?> _emit;
    readonly Func<DateTime> _clock;
    readonly Func<TimeSpan> _sinceLastInput;
    readonly Func<int> _takeDropped;
    bool _visible, _focused, _xr;
    string _entry = "other";
    DateTime _started, _lastSeen;
    string? _site;
    int? _tabs;
    readonly Dictionary<string, int> _counts = new();
    int _screens;
    int _dropped;

    public SessionTracker(Action<string, JsonObject, DateTime, string?> emit, Func<DateTime>? clock,
        Func<TimeSpan> sinceLastInput, Func<int> takeDropped)
    {
        _emit = emit;
        _clock = clock ?? (() => DateTime.UtcNow);
        _sinceLastInput = sinceLastInput;
        _takeDropped = takeDropped;
    }

    /// <summary>The open session's id; null while none is open.</summary>
    public string? Id { get; private set; }

    public void Window(bool visible, bool focused, string entry)
    {
        (_visible, _focused) = (visible, focused);
        if (Id is null) _entry = entry;
        Update();
    }

    public void Xr(bool active)
    {
        _xr = active;
        if (active && Id is null) _entry = "xr";
        Update();
    }

    public void Browse(string? site, int? tabs, Dictionary<string, int>? counts)
    {
        if (site is not null) _site = site;
        if (tabs is not null) _tabs = tabs;
        if (counts is null || Id is null) return;
        foreach (var (k, v) in counts) _counts[k] = _counts.GetValueOrDefault(k) + v;
    }

    /// <summary>The $screen properties while a session is open.</summary>
    public JsonObject? Screen(string name)
    {
        if (Id is null) return null;
        _screens++;
        _lastSeen = _clock();
        return new JsonObject { ["$screen_name"] = name };
    }

    /// <summary>The heartbeat: ends an idle or abandoned session.</summary>
    public void Tick()
    {
        _dropped += _takeDropped();
        if (Id is null) return;
        if (!_xr && _sinceLastInput() >= IdleLimit) { End("idle", _clock() - _sinceLastInput()); return; }
        if (!_xr && !_visible) { End("closed", null); return; }
        _lastSeen = _clock();
    }

    /// <summary>What a later run needs to close this session if this one never does.</summary>
    public JsonObject? Snapshot() => Id is null ? null : new JsonObject
    {
        ["id"] = Id, ["started"] = _started.ToString("o"), ["last_seen"] = _lastSeen.ToString("o"), ["entry"] = _entry,
    };

    /// <summary>Closes the session a run left open (it crashed or was killed): its end is sent with its own id,
    /// at the last time that run saw it.</summary>
    public static void Recover(string snapshotJson, Action<string, JsonObject, DateTime, string?> emit)
    {
        try
        {
            if (JsonNode.Parse(snapshotJson) is not JsonObject o || (string?)o["id"] is not { } id) return;
            var started = DateTime.Parse((string)o["started"]!, null, System.Globalization.DateTimeStyles.RoundtripKind);
            var last = DateTime.Parse((string)o["last_seen"]!, null, System.Globalization.DateTimeStyles.RoundtripKind);
            emit("app:session_end", new JsonObject
            {
                ["end_reason"] = "unclean_exit",
                ["duration_s"] = (int)Math.Max(0, (last - started).TotalSeconds),
                ["entry"] = (string?)o["entry"] ?? "other",
            }, last, id);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or FormatException or InvalidOperationException or ArgumentNullException) { }
    }

    /// <summary>Ends the open session, at <paramref name="at"/> when given.</summary>
    public void End(string reason, DateTime? at)
    {
        if (Id is null) return;
        var end = at ?? _clock();
        _dropped += _takeDropped();
        var props = new JsonObject
        {
            ["end_reason"] = reason,
            ["duration_s"] = (int)Math.Max(0, (end - _started).TotalSeconds),
            ["entry"] = _entry,
            ["screens"] = _screens,
        };
        if (_dropped > 0) props["dropped_events"] = _dropped;
        var id = Id;
        if (_site is not null || _counts.Count > 0)
        {
            var summary = new JsonObject { ["site"] = _site, ["tabs"] = _tabs };
            foreach (var (k, v) in _counts) summary[k] = v;
            _emit("browse:usage_summary", summary, end, id);
        }
        Id = null;
        (_dropped, _screens) = (0, 0);
        _counts.Clear();
        _entry = "other";
        _emit("app:session_end", props, end, id);
    }

    void Update()
    {
        if (Id is not null || !(_xr || (_visible && _focused))) return;
        Id = Guid.NewGuid().ToString();
        _started = _lastSeen = _clock();
        _emit("app:session_start", new JsonObject { ["entry"] = _entry }, _started, Id);
    }
}
