using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Link.Core;
using Link.Core.Analytics;
using Link.Core.Glasses;
using Link.Core.Health;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Updates;
using Microsoft.Win32;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>The client-statistics engine wired into the Hub:
/// one shared <see cref="AnalyticsEngine"/> listening to <see
/// cref="HealthMonitor"/>, opening and closing the window/XR session
/// on its tick, and feeding the Settings -&gt; Privacy page's
/// live-data log.
///
/// Inert unless usage reports are on: the engine gates on <see
/// cref="IsEnabled"/>.
///
/// The backend's own .NET exceptions land through <see
/// cref="Exception"/>; main/renderer errors arrive through
/// analytics.exception. <see cref="Dispose"/> runs last at shutdown
/// and reports the process quit.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class AnalyticsService : IHubService, IDisposable
{
    /// <summary>Outbox bound, in events.</summary>
    const int OutboxCap = 1000;
    /// <summary>Session heartbeat period.</summary>
    static readonly TimeSpan TickEvery = TimeSpan.FromSeconds(30);
    /// <summary>How long a <see cref="To2dAsked"/> call stays linked to
    /// the next switch to 2D.</summary>
    static readonly TimeSpan To2dAskedFor = TimeSpan.FromSeconds(30);
    /// <summary>Delay before reading an XR or video end cause off
    /// the runtime's own log.</summary>
    static readonly TimeSpan EndCauseSettle = TimeSpan.FromSeconds(2);
    /// <summary>How long a third-party app's vanishing waits before it
    /// counts as a session end, so a quick reconnect continues the
    /// same session.</summary>
    static readonly TimeSpan XrAppRejoin = TimeSpan.FromSeconds(10);
    /// <summary>Send budget for the uninstall report: the event is
    /// already in the durable outbox before it is sent.</summary>
    static readonly TimeSpan UninstallSendBudget = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// All analytics files live under this folder; the open-session snapshot, the saved state and
    /// the outbox queue share it.
    /// </summary>
    static string Dir => Path.Combine(LinkPaths.LinkDataDir, "Analytics");
    static string OpenSessionFile => Path.Combine(Dir, "analytics-open.json");
    static string StateFile => Path.Combine(Dir, "analytics-state.json");

    /// <summary>Crashes the backend can't observe itself, left by other
    /// processes for the next launch to report.</summary>
    public static string PendingCrashFile => Path.Combine(Dir, "pending-crashes.jsonl");
    /// <summary>The process-wide engine, for the shared .NET exception
    /// handler.</summary>
    public static AnalyticsService Current { get; private set; }

    /// <summary>
    /// Fields below marked as session state are read and written under _gate; the timers call in
    /// from pool threads.
    /// </summary>
    readonly HubState _state;
    readonly AnalyticsEngine _engine;
    readonly RegionResolver _region;
    readonly PostHogClient _client;
    readonly string _launchKind;
    readonly object _gate = new();
    readonly DateTime _startedUtc = DateTime.UtcNow;
    Timer? _timer;
    SessionTracker? _tracker;
    bool _enabled;
    bool _visible;
    bool _focused;
    bool _xr;
    bool _launchTracked;
    bool _quitTracked;
    bool _glassesPresent;
    string? _screen;
    string? _glassesModel;
    DateTime _glassesSince;
    int _ticks;
    AnalyticsState _saved;
    string? _errorsSession;
    int _browserXrRun;
    Timer? _recordsTimer;
    int _recordsPolling;
    string? _issue;
    DateTime _issueSince;
    // Error messages already reported in the current session
    // (area|message_id).
    readonly HashSet<string> _errorsShown = new(StringComparer.Ordinal);
    // Runtime-side analytics records, polled once a minute.
    readonly RuntimeRecords _records = new(RuntimeRecords.DefaultDir,
        Path.Combine(Dir, "runtime-records.json"));
    readonly ExceptionLimiter _limiter = new();
    // Per-app XR session start times for third-party apps.
    readonly Dictionary<string, Queue<DateTime>> _xrAppSince = new(StringComparer.Ordinal);
    // Vanished third-party sessions, held until no rejoin lands in
    // time (see XrAppRejoin).
    readonly List<(string Name, DateTime Since, DateTime At, string Reason)> _xrAppGone = new();
    Timer? _xrAppTimer;

    /// <summary>
    /// Builds the engine but sends nothing; tracking, timers and health hooks only begin in Start.
    /// </summary>
    public AnalyticsService(HubState state)
    {
        _state = state;
        // The tray flag marks an autostart launch; anything else counts as a user launch.
        _launchKind = state.Args.Contains("--tray", StringComparer.OrdinalIgnoreCase)
            ? "autostart_tray" : "user";
        _saved = AnalyticsState.Load(StateFile);
        var keys = FirmwareCloudKeys.Load();
        _region = new RegionResolver(keys?.Report);
        _client = new PostHogClient();
        _engine = new AnalyticsEngine(new AnalyticsOptions
        {
            Catalog = EventCatalog.Embedded,
            Queue = new AnalyticsQueue(Path.Combine(Dir, "analytics-queue.jsonl"), capacity: OutboxCap),
            Client = _client,
            Region = _region,
            Endpoints = AnalyticsEndpoints.Load(),
            Enabled = IsEnabled,
            DistinctId = () => _state.Settings.InstallId,
            CommonProperties = CommonProperties,
            SessionId = () => _tracker?.Id,
            PendingSet = TakePendingSet,
            Log = m => HubLog.Write("analytics", m),
            Verbose = _state.IsDeveloper,
        });
        // An install that has never recorded its first launch sends
        // its events on the urgent path.
        _engine.UrgentSession = _saved.FirstVersion is null;
        // Set last so the shared exception handler never sees a half-built instance.
        Current = this;
    }

    bool IsEnabled()
        => !AnalyticsMode.Off && _state.Settings.UsageReports;

    public void Start()
    {
        _engine.Start();
        _state.SettingsChanged += OnSettingsChanged;
        // Every health change updates the glasses/XR state, the current issue and (rate-limited)
        // the environment snapshot.
        _state.Health.Changed += h => { OnHealth(); OnIssue(h); RefreshEnvironmentSoon(); };
        _state.Health.XrApp += OnXrApp;
        _state.Health.RuntimeEvent += OnRuntimeEvent;
        lock (_gate)
        {
            // A snapshot left on disk is from a run that didn't quit
            // cleanly: close that session now.
            var prev = ReadOpenSession();
            // Recovery emits the stale session's end with its own id and timestamps, so it never
            // merges into this run's session.
            if (prev != null)
                SessionTracker.Recover(prev, (name, props, at, id) =>
                    _engine.Track(name, props, at: at, sessionId: id));
            // Deleted even when reports are off, so a snapshot never outlives the run that could
            // close it.
            DeleteOpenSession();
            _enabled = IsEnabled();
            var e = _engine.Endpoints;
            HubLog.Write("analytics", $"reports {(_enabled ? "on" : "off")} " +
                $"(setting {_state.Settings.UsageReports}" +
                $"{(AnalyticsMode.Env is null ? "" : ", LIQUID_ANALYTICS=" + AnalyticsMode.Env)}); " +
                $"keys: domestic {(e.DomesticKey is null ? "no" : "yes")}, " +
                $"overseas {(e.OverseasKey is null ? "no" : "yes")}");
            if (_enabled) BeginTracking(cold: true);
        }
        // With reports off the engine still has to learn the state, so it can drop or hold what is
        // queued.
        if (!_enabled) _engine.OnEnabledChanged();
        ReportPendingCrashes();
        RefreshEnvironmentSoon();
        // First poll after 10 s, then once a minute.
        _recordsTimer = new Timer(_ => PollRuntimeRecords(),
            null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1));
        // The device read waits 30 s so the environment snapshot and health ports are likely
        // known, which picks the right GPU driver.
        Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => ReadDevice(), TaskScheduler.Default);
        OnHealth();
    }

    /// <summary>Toggled off = the tick loop and the session tracker
    /// stop (no more session events, no more snapshot writes).</summary>
    void OnSettingsChanged()
    {
        lock (_gate)
        {
            var on = IsEnabled();
            // Repeated settings saves that don't flip the switch change nothing.
            if (on == _enabled) return;
            _enabled = on;
            HubLog.Write("analytics", $"reports turned {(on ? "on" : "off")}");
            if (on)
            {
                BeginTracking(cold: false);
                // Sent after BeginTracking so the level change belongs to the new session.
                _engine.Track("telemetry:level_change", new JsonObject
                    { ["from"] = "off", ["to"] = "all" });
            }
            else
            {
                // Dropping the tracker ends session events without an end event; the snapshot is
                // deleted so no recovery closes it later.
                _tracker = null;
                StopTimer();
                DeleteOpenSession();
            }
        }
        // Called outside the lock, after the flag and tracker are settled.
        _engine.OnEnabledChanged();
    }

    // --- session open/close ---------------------------------------------

    void BeginTracking(bool cold)
    {
        // The launch event is sent at most once per process, even if reports are toggled off and
        // on again.
        if (!_launchTracked)
        {
            var first = _saved.FirstVersion is null;
            var p = new JsonObject { ["launch_kind"] = _launchKind, ["is_first_launch"] = first };
            // Cold start is measured from the OS process start time, clamped at 0 if the clocks
            // disagree.
            if (cold) p["cold_start_ms"] = (int)Math.Max(0,
                (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds);
            JsonObject? s = first ? new()
            {
                ["first_version"] = AppVersion.Current,
                ["first_seen_date"] = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            } : null;
            // The first-launch state is saved only once the launch
            // event was accepted.
            if (_engine.Track("app:process_launch", p, superProperties: s))
            {
                // Set only when the engine accepted the event, so a rejected launch is retried on
                // the next enable.
                _launchTracked = true;
                if (first)
                {
                    _saved = _saved with
                    {
                        FirstVersion = AppVersion.Current,
                        FirstSeenUtc = DateTime.UtcNow,
                    };
                    _saved.Save(StateFile);
                }
            }
        }
        // A fresh tracker each time tracking begins; it is replayed the last known browse, window
        // and XR state below.
        _tracker = new SessionTracker(Emit, null, SinceLastInput,
            () => _engine.TakeDropped());
        _tracker.Browse(_browseSite, _browseTabs, null);
        // Entry on a cold start is "tray" for autostart, "shortcut" for a user launch; a re-enable
        // mid-run is "other".
        _tracker.Window(_visible, _focused, cold ? _launchKind == "autostart_tray" ? "tray" : "shortcut" : "other");
        _tracker.Xr(_xr);
        // The heartbeat only runs while the tracker has an open session.
        if (_tracker.Id != null) StartTimer();
        // A screen seen before tracking began is sent now.
        if (_screen is not null && _tracker!.Screen(_screen) is { } screenProps)
            _engine.Track("$screen", screenProps);
    }

    /// <summary>
    /// Callback the session tracker uses for every event it emits.
    /// </summary>
    void Emit(string name, JsonObject props, DateTime at, string? sessionId)
    {
        _engine.Track(name, props, at: at, sessionId: sessionId);
        // Once the session has ended, its snapshot is no longer needed.
        if (name == "app:session_end") DeleteOpenSession();
    }

    // --- tracker inputs ---------------------------------------------------

    /// <summary>Main-window state: visible/focused feed the session
    /// tracker, and entry is how the next session began.</summary>
    public void Window(bool visible, bool focused, string? entry)
    {
        lock (_gate)
        {
            _visible = visible; _focused = focused;
            // Window state is still kept with tracking off, so BeginTracking can replay it.
            if (_tracker is null) return;
            var was = _tracker.Id != null;
            _tracker.Window(visible, focused, entry ?? "other");
            // A session that just opened starts the heartbeat; an already running timer is reused.
            if (!was && _tracker.Id != null) StartTimer();
        }
    }

    /// <summary>Current screen of the UI; the session tracker turns it
    /// into a $screen event.</summary>
    [JsonRpcMethod("analytics.screen")]
    public void Screen(string name)
    {
        // Blank or over-long names are dropped silently.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64) return;
        lock (_gate)
        {
            _screen = name;
            var props = _tracker?.Screen(name);
            if (props is not null) _engine.Track("$screen", props);
        }
    }

    /// <summary>Browse heartbeat: site key, tab count and optional
    /// feature counts for the session tracker.</summary>
    [JsonRpcMethod("analytics.browse")]
    public void Browse(string? site = null, int? tabs = null, Dictionary<string, int>? counts = null)
    {
        lock (_gate)
        {
            // A null never erases what this process last saw.
            if (site is not null) _browseSite = site;
            // A null tab count likewise keeps the last one seen.
            if (tabs is not null) _browseTabs = tabs;
            _tracker?.Browse(site, tabs, counts);
        }
    }

    // --- runtime log events ----------------------------------------------

    void OnRuntimeEvent(RuntimeLogEvents.Event e)
    {
        switch (e.Name)
        {
            case "app:error_message_show":
                // Throws if the runtime event lacks area or message_id as strings; the cast has no
                // fallback.
                ErrorShown((string)e.Props["area"]!, (string)e.Props["message_id"]!);
                break;
            case "glasses:display_mode_change":
                // A switch to 2D shortly after To2dAsked is credited to
                // that caller.
                string source = "auto";
                lock (_gate)
                {
                    // A switch to XR always counts as app-driven and leaves any pending 2D request
                    // untouched.
                    if ((string)e.Props["to"]! == "xr") source = "app";
                    else if (_to2dAsked is { } asked
                        && DateTime.UtcNow - asked.At < To2dAskedFor)
                    {
                        source = asked.Source;
                        // A request is used once; a second switch to 2D within the window is
                        // "auto".
                        _to2dAsked = null;
                    }
                }
                e.Props["source"] = source;
                // An attempt that didn't settle is flagged as a problem.
                _engine.Track(e.Name, e.Props, problem: (string)e.Props["result"]! != "settled");
                break;
            default:
                // Any other runtime log event is reported as a problem.
                _engine.Track(e.Name, e.Props, problem: true);
                break;
        }
    }

    (string Source, DateTime At)? _to2dAsked;
    /// <summary>Called by the backend before it switches the glasses to
    /// 2D: the next display_mode_change to 2D within <see
    /// cref="To2dAskedFor"/> is credited to <paramref name="source"/>.</summary>
    public void To2dAsked(string source)
    { lock (_gate) _to2dAsked = (source, DateTime.UtcNow); }

    /// <summary>Backend error methods call this as they show a message;
    /// each area/message pair is reported once per session.</summary>
    [JsonRpcMethod("analytics.errorShown")]
    public void ErrorShown(string area, string messageId)
    {
        // Limits: area up to 32 chars, message id up to 80; anything else is ignored.
        if (string.IsNullOrWhiteSpace(area) || string.IsNullOrWhiteSpace(messageId)
            || area.Length > 32 || messageId.Length > 80) return;
        lock (_gate)
        {
            // The seen set resets whenever the session id changes, including to or from null, so
            // dedupe is per session.
            if (_tracker?.Id != _errorsSession) { _errorsShown.Clear(); _errorsSession = _tracker?.Id; }
            if (!_errorsShown.Add(area + "|" + messageId)) return;
        }
        _engine.Track("app:error_message_show",
            new JsonObject { ["area"] = area, ["message_id"] = messageId }, problem: true);
    }

    /// <summary>General-purpose dispatch for events from the UI.
    /// Session machinery, process events and the screen level stay off
    /// this path: the tracker emits those, and a raw Screen would fork
    /// from it.</summary>
    [JsonRpcMethod("analytics.track")]
    public bool Track(string @event, JsonElement? properties = null)
    {
        // Names the tracker owns are refused with false, so the UI can't send a duplicate or
        // out-of-order session event.
        if (@event == "$screen" || @event == "browse:usage_summary" ||
            @event.StartsWith("app:session_", StringComparison.Ordinal) ||
            @event.StartsWith("app:process_", StringComparison.Ordinal)) return false;
        JsonObject? props = null;
        // Non-object properties are ignored and the event is sent without props.
        if (properties is JsonElement pe && pe.ValueKind == JsonValueKind.Object)
            props = JsonNode.Parse(pe.GetRawText()) as JsonObject;
        // An XR or video end without a reason gets it from the
        // runtime's own log.
        if (@event == "xr:session_start") _browserXrRun = _state.Health.RuntimeRun;
        else if ((@event == "xr:session_end" || @event == "video360:playback_end")
            && props is { } && props["end_reason"] is null)
        {
            EndReasonFromRuntime(@event, props);
            // Returns true before the event is tracked; the real Track happens after the settle
            // delay and its result is not reported.
            return true;
        }
        return _engine.Track(@event, props);
    }

    /// <summary>Fills in the end reason from the runtime's log for the
    /// XR run that was current, after a short settle delay; "app" when
    /// the log names none.</summary>
    private void EndReasonFromRuntime(string name, JsonObject props)
    {
        // The end time is taken now so the delayed event keeps the moment the end happened.
        var at = DateTime.UtcNow;
        var run = _browserXrRun;
        Task.Delay(EndCauseSettle).ContinueWith(_ =>
        {
            try
            {
                props["end_reason"] = _state.Health.XrEndCause(run) ?? "app";
                _engine.Track(name, props, at: at);
            }
            catch (Exception e) { HubLog.Write("analytics", "end reason failed: " + e.Message); }
        }, TaskScheduler.Default);
    }

    /// <summary>Sends one event the backend knows about. The name must
    /// already be in the catalog.</summary>
    public bool Event(string name, JsonObject? props = null, bool problem = false, bool isError = false, bool error = false, bool required = true)
        => _engine.Track(name, props, problem: problem || isError || error);

    /// <summary>Polls the runtime records and sends them; with reports
    /// off they are discarded.</summary>
    void PollRuntimeRecords()
    {
        // A tick landing while a poll runs is skipped rather than queued.
        if (Interlocked.Exchange(ref _recordsPolling, 1) == 1) return;
        try
        {
            // With reports off, records on disk are deleted instead of kept for later.
            if (!_enabled) { _records.DeleteAll(); return; }
            // At most 500 records per poll; the rest wait for the next minute.
            var batch = _records.Poll(500);
            foreach (var r in batch)
            {
                // App names are normalized before they are sent.
                if (r.Props["app_name"] is JsonValue v && v.TryGetValue(out string? name))
                    r.Props["app_name"] = HealthMonitor.NormalizeAppName(name);
                // The record's own uuid is passed through, which lets the engine tell a re-read
                // record from a new one.
                _engine.Track(r.Event, r.Props, at: r.TimestampUtc, uuid: r.Uuid);
            }
            if (batch.Count > 0)
                HubLog.Write("analytics", $"runtime records: {batch.Count} read");
        }
        catch (Exception e) { HubLog.Write("analytics", "runtime records failed: " + e.Message); }
        finally { Interlocked.Exchange(ref _recordsPolling, 0); }
    }

    /// <summary>The backend's own .NET exceptions, from the shared
    /// exception handler. A fatal one is flushed briefly before the
    /// process exits.</summary>
    public void Exception(Exception e, bool handled, bool fatal = false)
    {
        try
        {
            TrackException(ExceptionReport.FromDotNet(e, handled, "backend"));
            // The flush is bounded twice: 1 s for the send, 2 s for the wait, so a hung send can't
            // block the exit.
            if (fatal)
                // The caller exits right after: give the POST a brief
                // beat so the event leaves before the process does.
                _engine.FlushAsync(TimeSpan.FromSeconds(1)).Wait(TimeSpan.FromSeconds(2));
        }
        catch { /* reporting must never escalate the original failure */ }
    }

    /// <summary>A main/renderer error, forwarded by its global handler
    /// over analytics.exception.</summary>
    [JsonRpcMethod("analytics.exception")]
    public void JsException(string source, string type, string message,
        string? stack = null, bool handled = false)
    {
        // Only main and renderer are accepted as sources.
        if (source is not ("main" or "renderer")) return;
        TrackException(ExceptionReport.FromV8(type, message, stack, handled, source));
    }

    /// <summary>A crash of another process, reported over
    /// analytics.processCrash.</summary>
    [JsonRpcMethod("analytics.processCrash")]
    public void ProcessCrash(string process, string reason, int? exitCode = null,
        string? service = null)
        => TrackCrash(process, reason, exitCode, null, service);

    void TrackException(JsonObject props)
    {
        // Repeats of the same fingerprint are rate-limited; the count of dropped ones rides on the
        // next one let through.
        if (!_limiter.Allow(ExceptionReport.Fingerprint(props), out var suppressed)) return;
        if (suppressed > 0) props["suppressed_count"] = suppressed;
        _engine.Track("$exception", props);
    }

    void TrackCrash(string process, string reason, int? exitCode, DateTime? at, string? service = null)
    {
        // Unknown process names collapse to "other" to keep the property's values bounded.
        process = process is "backend" or "gpu" or "ui_renderer" or "utility"
            ? process : "other";
        // The limiter key covers process, service, reason and exit code, so different exits are
        // limited apart.
        if (!_limiter.Allow($"crash|{process}|{service}|{reason}|{exitCode}", out var suppressed)) return;
        var props = new JsonObject { ["process"] = process, ["reason"] = reason };
        if (!string.IsNullOrWhiteSpace(service) && service.Length <= 80) props["service"] = service;
        if (exitCode is int code) props["exit_code"] = code;
        if (suppressed > 0) props["suppressed_count"] = suppressed;
        _engine.Track("app:process_crash", props, at: at);
    }

    /// <summary>Reads the pending crash file (one JSON line per
    /// observed exit) once and deletes it, reporting at most its last
    /// 10 lines.</summary>
    void ReportPendingCrashes()
    {
        string[] lines;
        try
        {
            // The file is deleted right after reading, so each line is reported at most once even
            // if sending fails.
            if (!File.Exists(PendingCrashFile)) return;
            lines = File.ReadAllLines(PendingCrashFile);
            File.Delete(PendingCrashFile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return; }

        // Only the last 10 lines are reported; older ones are dropped with the file.
        foreach (var line in lines.TakeLast(10))
        {
            try
            {
                if (JsonNode.Parse(line) is not JsonObject o) continue;
                // A missing or unparseable time leaves the event at send time; a parsed one is
                // made UTC.
                var at = DateTime.TryParse((string?)o["at"], null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                    ? t.ToUniversalTime() : (DateTime?)null;
                TrackCrash((string?)o["process"] ?? "backend",
                    (string?)o["reason"] ?? "exited", (int?)o["exit_code"], at);
            }
            catch (Exception e) when (e is JsonException
                or InvalidOperationException or FormatException) { /* bad line: skip */ }
        }
    }

    // --- debug log rows ---------------------------------------------------

    /// <summary>The Settings -&gt; Privacy page's live-data rows: the
    /// most recent events the engine handled, with their status.</summary>
    [JsonRpcMethod("analytics.recent")]
    public IReadOnlyList<RecentDto> Recent()
        => _engine.Recent().Select(r => new RecentDto(r.Event, r.TimestampUtc, r.Status, r.Properties)).ToList();

    /// <summary>
    /// Properties is a preformatted string for the page to show.
    /// </summary>
    public sealed record RecentDto(string Event, DateTime TimestampUtc,
        string Status, string Properties);
}
