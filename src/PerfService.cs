using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Link.Core.Analysis;
using Link.Core.Benchmark;
using Link.Core.Bundle;
using Link.Core.Health;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Monitoring;
using StreamJsonRpc;
using static Link.Backend.Services.RecordsService;

namespace Link.Backend.Services;

/// <summary>The performance capture page.</summary>
/// <remarks>
/// Two things live here. The live monitor samples the runtime like the desktop window does, since the marker
/// switch is already set and the blocks are coming anyway. And the log tail, which is new: the live log the
/// desktop never had, because every pose block would have meant a refresh.
/// </remarks>
#nullable enable
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PerfService : IHubService, IDisposable
{
    private readonly HubState _state;

    private bool _visible;
    private int _tab;

    // How far before and after the chosen moment its context window reaches. Same idea as records', a different length.
    private const double MomentContextSeconds = 120;

    public PerfService(HubState state) => _state = state;

    private void Notify(string method, object payload) => _state.Server.Notify(method, payload);

    /// <summary>Whether the page is shown at all, and which tab of it.</summary>
    [JsonRpcMethod("perf.setVisible")]
    public void SetVisible(bool visible, int tab)
    {
        lock (_gate)
        {
            _visible = visible;
            _tab = tab;
        }

        SetLogActive(visible && tab == 1);
    }

    // ============================================================ monitor

    private readonly object _gate = new();

    private LiveMonitor? _monitor;
    private LiveSnapshot? _last;
    private bool _running;
    private bool _hasCapture;
    private bool _busy;
    private IReadOnlyList<PerfFlag> _flags = System.Array.Empty<PerfFlag>();
    private bool _following = true;
    private double _viewMin;
    private double _viewMax;

    // Kept in Settings, with defaults until the user sets their own.
    private PerfThresholds Thresholds => _state.Settings.PerfThresholds ?? new PerfThresholds(90, 95, 30, 1);
    private string _status = "";
    private string _apps = "";
    private string _hint = "";

    private MonitorStateDto State() =>
        new(_running, _hasCapture, _busy, _status, _apps, _hint, _last is not null);

    /// <summary>Monitor state, for the page's buttons and status lines.</summary>
    public sealed record MonitorStateDto(
        bool IsRunning,
        bool HasCapture,
        bool IsBusy,
        string StatusText,
        string AppsText,
        string HintText,
        bool HasData);

    /// <summary>One line of the session's event list.</summary>
    public sealed record EventDto(string Time, string Message, bool IsProblem);

    /// <summary>One flag: where it starts and what it says.</summary>
    /// <remarks>
    /// Times here are seconds since the session started, not a date. That is what makes one chart of the
    /// session and a chart of what just happened the same kind of thing, and why the moment carries an x
    /// rather than a timestamp.
    /// </remarks>
    public sealed record FlagDto(double Seconds, string Time, string Text);

    /// <summary>The monitor's charts, with which way their x axis runs.</summary>
    /// <remarks>
    /// Two modes only. Following keeps the last two minutes in view and ignores whatever ViewMin and
    /// ViewMax say, so the live tick can ask this every second without passing them. Panned fixes the window
    /// to those two values and leaves the browser to refetch the newly uncovered data when they move.
    /// </remarks>
    public sealed record ChartsDto(
        double End, double ViewMin, double ViewMax,
        double ComputedFrom, double ComputedTo,
        IReadOnlyList<ChartDto> Charts,
        IReadOnlyList<FlagDto> Flags,
        string FlagsTitle);

    /// <summary>The whole live state, as one tick sends it.</summary>
    public sealed record TickDto(
        MonitorStateDto State, IReadOnlyList<KpiDto> Tiles,
        IReadOnlyList<EventDto> Events, ChartsDto? Charts);

    /// <summary>The four thresholds behind the flags.</summary>
    public sealed record ThresholdsDto(double FpsPct, double OnTimePct, double M2pMs, int Drops);

    /// <summary>Where a save went, or null when it did not, with the state after it.</summary>
    public sealed record SaveDto(string? Directory, MonitorStateDto State);

    /// <summary>State for a page that just opened, before the next tick.</summary>
    [JsonRpcMethod("perf.monitor.state")]
    public TickDto GetState()
    {
        lock (_gate) return Tick(_last);
    }

    /// <summary>Current thresholds. Settings reads this once on open.</summary>
    [JsonRpcMethod("perf.thresholds.get")]
    public ThresholdsDto GetThresholds()
    {
        var t = Thresholds;
        return new ThresholdsDto(t.FpsBelowPctOfRefresh, t.OnTimeBelowPct, t.M2pAboveMs, t.DropsPerSecond);
    }

    /// <summary>Set any of the four, keep the rest. Save then the next tick reclassifies the whole session.</summary>
    [JsonRpcMethod("perf.thresholds.set")]
    public ChartsDto? SetThresholds(double? fpsPct = null, double? onTimePct = null,
        double? m2pMs = null, int? drops = null)
    {
        var before = Thresholds;
        // Each field that was passed is clamped to its range, and the fields that were not passed
        // keep their saved value. Percentages stay in 0–100; milliseconds and drops stay in
        // 0–1000.
        var thresholds = before with
        {
            FpsBelowPctOfRefresh = Math.Clamp(fpsPct ?? before.FpsBelowPctOfRefresh, 0, 100),
            OnTimeBelowPct = Math.Clamp(onTimePct ?? before.OnTimeBelowPct, 0, 100),
            M2pAboveMs = Math.Clamp(m2pMs ?? before.M2pAboveMs, 0, 1000),
            DropsPerSecond = Math.Clamp(drops ?? before.DropsPerSecond, 0, 1000)
        };

        // Settings are written only when something actually changed, since records compare by
        // value.
        if (thresholds != before)
        {
            _state.Settings.PerfThresholds = thresholds;
            _state.SaveSettings();
        }

        lock (_gate) return _last is null ? null : BuildCharts(_last);
    }

    /// <summary>Pan and zoom. Following again returns to the latest data.</summary>
    [JsonRpcMethod("perf.monitor.setView")]
    public ChartsDto? SetView(bool following, double? min = null, double? max = null)
    {
        lock (_gate)
        {
            _following = following;
            // A panned view with no bounds keeps the previous _viewMin and _viewMax.
            if (!following && min is not null && max is not null)
            {
                _viewMin = min.Value;
                _viewMax = max.Value;
            }

            return _last is null ? null : BuildCharts(_last);
        }
    }

    /// <summary>The charts alone. null on no data, so the page keeps the empty state.</summary>
    [JsonRpcMethod("perf.monitor.charts")]
    public ChartsDto? Charts()
    {
        lock (_gate) return _last is null ? null : BuildCharts(_last);
    }

    /// <summary>Start one live capture. Nothing happens while one is running, unsaved or busy.</summary>
    [JsonRpcMethod("perf.monitor.start")]
    public async Task<MonitorStateDto> StartMonitor()
    {
        lock (_gate)
        {
            // Only one start at a time. A running capture, an unsaved one, or any operation in
            // progress refuses the start and just returns the current state.
            if (_running || _hasCapture || _busy) return State();
            _busy = true;
        }

        try
        {
            // The runtime is looked up again on every start, so a runtime that appeared or changed
            // since the last lookup is found.
            _state.CheckContext.InvalidateRuntime();
            var runtime = _state.CheckContext.Runtime.Viture;
            if (runtime is null)
            {
                lock (_gate) { _status = L.T("perf.monitor.noRuntime"); _busy = false; }
                return State();
            }

            var monitor = new LiveMonitor(_state.Host, _state.Settings, runtime);
            await Task.Run(monitor.Start);

            lock (_gate)
            {
                _monitor = monitor;
                _last = null;
                _flags = System.Array.Empty<PerfFlag>();
                _following = true;
                _hint = "";
                _apps = "";
                _running = true;
                _status = L.F("perf.monitor.running", "0:00");
                // The timer is created under _gate, so Stop and Dispose, which clear it under the
                // same lock, always see it. It first fires one second after the capture starts.
                _tick = new Timer((_) => { _ = TickAsync(); }, null, 1000, 1000);
                _busy = false;
                return State();
            }
        }
        finally
        {
            lock (_gate) _busy = false;
        }
    }

    // One sample per second. Its own lock, so a slow tick never blocks the state handler.
    private Timer? _tick;
    private int _ticking;

    /// <summary>Stop the timer, stop the listeners, keep the capture ready to save.</summary>
    [JsonRpcMethod("perf.monitor.stop")]
    public async Task<TickDto> Stop()
    {
        LiveMonitor? monitor;
        lock (_gate)
        {
            // The Stop that clears the running capture's timer takes the capture; a second Stop
            // while the first one is awaiting finds the timer gone and leaves the monitor alone.
            monitor = _tick is not null ? _monitor : null;
            _tick?.Dispose();
            _tick = null;
        }

        if (monitor is not null)
        {
            await Task.Run(monitor.Stop);

            var last = monitor.Snapshot();
            lock (_gate)
            {
                _running = false;
                _last = last;
                // A capture counts as worth saving if it got at least one block or one event. An
                // empty one is discarded straight away and never offered for saving.
                _hasCapture = last.Blocks > 0 || last.Events.Count > 0;
                _status = _hasCapture
                    ? L.F("perf.monitor.stopped", Elapsed(last), last.Blocks)
                    : L.T("perf.monitor.stoppedEmpty");
            }

            if (!_hasCapture)
            {
                await Task.Run(() => monitor.Discard());

                lock (_gate) _monitor = null;
            }
        }

        lock (_gate) return Tick(_last);
    }

    /// <summary>Write the bundle. Discard instead throws the capture away.</summary>
    /// <remarks>
    /// A failed save leaves the capture in place, so it can be retried rather than losing the session.
    /// </remarks>
    [JsonRpcMethod("perf.monitor.save")]
    public async Task<SaveDto> Save()
    {
        LiveMonitor? monitor;
        IReadOnlyList<PerfFlag> flags;
        lock (_gate)
        {
            // Saving is refused without an unsaved capture or while another operation holds _busy.
            // The busy flag also keeps Discard from racing this Save.
            if (!_hasCapture || _busy || _monitor is null) return new SaveDto(null, State());
            monitor = _monitor;
            flags = _flags;
            _busy = true;
        }

        try
        {
            var result = await Task.Run(() =>
            {
                // Flags are computed live for the chart. They go into the file's Events too, so the archived
                // bundle carries them and the flags panel works on a saved session the same way it does live.
                monitor.AddFlags(flags);
                // AddFlags and Save both run off the RPC thread. The flags are the list taken
                // under the lock, so a tick that rebuilds _flags meanwhile has no effect on what
                // is written.
                return monitor.Save(_state.CheckContext.Runtime);
            });

            lock (_gate)
            {
                _monitor = null;
                _hasCapture = false;
                _busy = false;
                _status = L.T("perf.monitor.saved");
                return new SaveDto(result.Directory, State());
            }
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                _busy = false;
                _status = L.F("perf.monitor.saveFailed", ex.Message);
                return new SaveDto(null, State());
            }
        }
        finally
        {
            lock (_gate) _busy = false;
        }
    }

    /// <summary>A capture nobody will read. Nothing on the server keeps it.</summary>
    /// <remarks>
    /// Only when there is a capture and nothing is busy. A Discard pressed while a Save is still writing would
    /// otherwise throw away the capture that in-flight Save needs.
    /// </remarks>
    [JsonRpcMethod("perf.monitor.discard")]
    public async Task<MonitorStateDto> Discard()
    {
        LiveMonitor? monitor;
        lock (_gate)
        {
            // The monitor can already be null here, after an empty stop. In that case only the
            // state is reset.
            if (!_hasCapture || _busy) return State();
            monitor = _monitor;
            // Busy while discarding, so a Save cannot write the capture being thrown away.
            _busy = true;
        }

        if (monitor is not null)
            await Task.Run(() => monitor.Discard());

        lock (_gate)
        {
            _monitor = null;
            _hasCapture = false;
            _busy = false;
            _status = "";
            return State();
        }
    }

    private async Task TickAsync()
    {
        // Interlocked guard: if the previous tick is still running, this one is skipped rather
        // than queued, so at most one tick runs at a time.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            LiveMonitor? monitor;
            lock (_gate) monitor = _running ? _monitor : null;
            if (monitor is null) return;

            var (snap, clients) = await Task.Run(() =>
            {
                monitor.Tick();

                // A toolserver disappearing mid-capture must not throw this whole tick away.
                IReadOnlyList<RuntimeClient>? c = null;
                // A failure here leaves clients null, which is shown as "no apps" and gives the
                // no-app hint. The tick itself still goes on.
                try { c = _state.Health.RuntimeClients(); } catch { }
                return (monitor.Snapshot(), c);
            });

            TickDto? push = null;
            lock (_gate)
            {
                // Stop may have run while the sample was being taken. Checking _running again
                // under the lock keeps a late tick from overwriting the snapshot that Stop stored.
                if (!_running) return;
                _last = snap;
                _status = L.F("perf.monitor.running", Elapsed(snap));
                _apps = clients is { Count: > 0 }
                    ? L.F("perf.monitor.apps", string.Join(L.T("health.client.separator"),
                        clients.Select(c => c.Foreground ? L.F("health.client.foreground", c.Name) : c.Name)))
                    : L.T("perf.monitor.noApps");

                // Re-derived every tick, not latched. A toggle is caught as soon as the next line lands.
                _hint = Hint(snap, clients);
                // A push goes out only while the monitor tab (tab 0) is visible. Otherwise the
                // sample is still stored, so GetState can serve it when the page opens.
                if (_visible && _tab == 0) push = Tick(snap);
            }

            if (push is not null) Notify("perf.monitor.tick", push);
        }
        catch (Exception ex)
        {
            HubLog.Write("perf", $"tick failed: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    /// <summary>The empty-state sentence for the user's actual situation, or "" when there is no such situation.</summary>
    /// <remarks>
    /// Blocks arrive and are empty, so this is the runtime draining the pool. No app acquires buffers, so
    /// there is nothing to pair with and frames_total stays at zero: the same "never" the file shows, from a
    /// different cause, and the notice someone who has read DEVELOPERS.md may already know. No blocks at
    /// all with the switch off is this same sentence, earlier. No blocks at all with it on is different and
    /// says so: the blocks are coming, unpaired, which is exactly what a session that has not started yet
    /// looks like, and four per second for a couple of seconds is a normal start, not a fault.
    /// </remarks>
    private static string Hint(LiveSnapshot snap, IReadOnlyList<RuntimeClient>? clients)
    {
        // No hint while blocks are arriving, or during the first 8 s, when no blocks are still a
        // normal start.
        if (snap.Blocks > 0 || DateTime.UtcNow - snap.StartedUtc < TimeSpan.FromSeconds(8))
            return "";
        // Compared with false on purpose: a null RenderLogEnabled, meaning unknown, falls through
        // to the checks that follow.
        if (snap.RenderLogEnabled == false)
            return L.T("perf.monitor.hint.renderLogOff");
        if (clients is not { Count: > 0 })
            return L.T("perf.monitor.hint.noApp");
        return L.T("perf.monitor.hint.noFrames");
    }

    private static string Elapsed(LiveSnapshot snap)
    {
        var span = DateTime.UtcNow - snap.StartedUtc;
        // The hour field appears only from one hour on: 75 s shows as "1:15" and 3725 s as
        // "1:02:05".
        return span.TotalHours >= 1
            ? span.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : span.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>The whole live state, one round trip. Charts are null when there is nothing to draw yet.</summary>
    /// <remarks>
    /// Both sides reach for this: the state handler on page open, and every tick that has a listener. Events
    /// keep only the newest 200, newest first.
    /// </remarks>
    private TickDto Tick(LiveSnapshot? snap)
    {
        if (snap is null)
            return new TickDto(State(), System.Array.Empty<KpiDto>(), System.Array.Empty<EventDto>(), null);

        // Events are reversed so the newest comes first, then cut to 200.
        var events = snap.Events.Reverse().Take(200)
            .Select(e => new EventDto(e.TimeText, e.Message, e.IsProblem))
            .ToList();
        return new TickDto(State(), Tiles(snap), events, BuildCharts(snap));
    }

    private static IReadOnlyList<KpiDto> Tiles(LiveSnapshot snap)
    {
        var latest = snap.BlocksSoFar.LastOrDefault();
        var session = snap.Kpis;
        string Avg(double? v, string format)
            => v is null ? "" : L.F("perf.tile.avg", v.Value.ToString(format, CultureInfo.InvariantCulture));
        string Now(double? v, string format)
            => v is null ? "—" : v.Value.ToString(format, CultureInfo.InvariantCulture);

        // The on-time percentage is computed only when both counts exist and DrawTop is positive,
        // so there is no division by zero. For example, 81 on time out of 90 gives 90%. The tile
        // is flagged below 90% here, whatever the user's threshold is set to.
        var onTime = latest?.OnTime is { } o && latest.DrawTop is > 0 and var t ? 100.0 * o / t : (double?)null;
        return new[]
        {
            new KpiDto(L.T("reports.metric.appFps"), Now(latest?.AppFps, "0"), "fps", Avg(session.AppFpsAvg, "0.0"), false),
            new KpiDto(L.T("perf.tile.onTime"), Now(onTime, "0"), "%", Avg(session.WarpOnTimePct, "0.0"), onTime is < 90),
            new KpiDto(L.T("reports.metric.m2p"),
                Now(latest?.M2pAvg, "0.0"), "ms", Avg(session.M2pAvgMs, "0.0"), false),
            new KpiDto(L.T("perf.tile.appCost"),
                Now(latest?.AppCostAvg, "0.0"), "ms", Avg(session.AppCostAvgMs, "0.0"), false),
            new KpiDto(L.T("perf.tile.bad"), $"{session.DropTotal ?? 0} / {session.AppLateTotal ?? 0}",
                "", L.T("perf.tile.badNote"), session.DropTotal > 0)
        };
    }

    /// <summary>Blocks in a time range, given the ones sorted by arrival.</summary>
    /// <remarks>
    /// Binary search on every tick, against a list that only ever grows. An hour is 57600 blocks and only a
    /// couple of hundred fall inside the window, so copying by filter would cost the whole session on every
    /// second the monitor is open. Both ends are inclusive.
    /// </remarks>
    private static IReadOnlyList<RenderLogBlock> Slice(IReadOnlyList<RenderLogBlock> blocks, DateTime from, DateTime to)
    {
        int First(DateTime t)
        {
            int a = 0, b = blocks.Count;
            while (a < b)
            {
                // Lower-bound search for the first block that arrived at or after t. It returns
                // Count when every block is earlier, which makes the slice empty.
                int m = (a + b) / 2;
                if (blocks[m].ArrivedUtc < t) a = m + 1; else b = m;
            }
            return a;
        }

        // Both ends inclusive: the upper bound searches from one tick past "to", so a block that
        // arrived exactly at "to" still falls inside. For example, "to" at 10.000 s keeps a block
        // at 10.000 s and stops before one at 10.0000001 s.
        int i = First(from), j = First(to.AddTicks(1));
        // Math.Max keeps the capacity non-negative when "to" lies before "from" and j ends up less
        // than i.
        var result = new List<RenderLogBlock>(Math.Max(0, j - i));
        for (int k = i; k < j; k++) result.Add(blocks[k]);
        return result;
    }

    private ChartsDto BuildCharts(LiveSnapshot snap)
    {
        double end;
        IReadOnlyList<RenderLogBlock> blocks;
        List<MarkerDto> markers;
        ReferenceDto[] none;

        double SecondsAt(DateTime utc) => (utc - snap.StartedUtc).TotalSeconds;

        RecordsService.MarkerDto Marker(SessionEvent e) =>
            new(SecondsAt(DateTimeOffset.FromUnixTimeMilliseconds(e.EpochMs).UtcDateTime), e.Message, e.IsProblem);

        // The session's markers plus the flags of the given kinds, so each chart shows the problems it can explain.
        List<MarkerDto> MarkerList(params PerfFlagKind[] kinds) =>
            markers
                .Concat(_flags.Where(f => kinds.Contains(f.Kind))
                    .Select(f => new RecordsService.MarkerDto(f.StartSeconds, f.Text, true)))
                .ToList();

        // Inserts a gap past 2.5 s without a block, so the line breaks rather than bridging it.
        List<RecordsService.PointDto> Series(Func<RenderLogBlock, double?> pick)
        {
            var points = new List<RecordsService.PointDto>(blocks.Count + 4);
            double? previous = null;
            foreach (var block in blocks)
            {
                var at = SecondsAt(block.ArrivedUtc);
                // A gap of more than 2.5 s between blocks adds a null point at the midpoint, so
                // the chart breaks the line there. Blocks 10 s and 14 s apart get a null at 12 s.
                if (previous is not null && at - previous.Value > 2.5)
                    points.Add(new((previous.Value + at) / 2, null));

                points.Add(new(at, pick(block)));
                previous = at;
            }

            return points;
        }

        ChartDto Chart(string title, string subtitle, List<SeriesDto> series, string marks,
            string unit, string empty, List<MarkerDto> marked, double height = 150)
            => new(title, subtitle, series, marked, none, "seconds", marks, unit, "",
                0, end, empty, height, false, true);

        // Running, the session ends now; stopped, at its last block.
        end = Math.Max(1, SecondsAt(_running
            ? DateTime.UtcNow
            : snap.BlocksSoFar.LastOrDefault()?.ArrivedUtc ?? DateTime.UtcNow));
        double window = Math.Min(end, 150);
        double from, to;
        // Following pins the right edge to "end" and shows the last 150 s, or less while the
        // session is younger than that. At end = 40 the view is 0 to 40; at end = 600 it is 450 to
        // 600.
        if (_following) { to = end; from = end - window; }
        else
        {
            // A panned view is at least 10 s wide (or the whole session, while it is shorter) and never
            // wider than the session, then shifted to lie inside 0..end. For example, min = -5, max = 20
            // and end = 300 give width 25 and a view of 0 to 25.
            double width = Math.Clamp(_viewMax - _viewMin, Math.Min(10, end), end);
            from = Math.Clamp(_viewMin, 0, end - width);
            to = from + width;
        }
        double span = to - from;

        // Flags are found again over the whole session on every build, using the current
        // thresholds. That is why a threshold change reclassifies past blocks, and why MarkerList
        // below must run after this line.
        _flags = PerfFlags.Find(snap.BlocksSoFar, snap.StartedUtc, Thresholds, snap.Devices?.DisplayHz);

        // One window's width either side, so a pan has data ready before the page refetches.
        double left = from - span;
        double right = to + span;
        blocks = Slice(snap.BlocksSoFar, snap.StartedUtc.AddSeconds(left),
            snap.StartedUtc.AddSeconds(right));
        markers = snap.Events.Where(e => e.Kind != "monitor").Select(Marker).ToList();
        none = System.Array.Empty<ReferenceDto>();

        var fps = new List<SeriesDto> { new(L.T("reports.metric.appFps"), 0, Series(b => b.AppFps)) };
        if (blocks.Any(b => b.OnTime is not null))
            fps.Add(new SeriesDto(L.T("reports.series.warpOnTime"), 1, Series(b => b.OnTime)));

        var charts = new List<ChartDto>
        {
            Chart(L.T("reports.chart.fps.title"), L.T("perf.chart.subtitle"),
                fps, "lines", "fps", L.T("perf.chart.empty"),
                MarkerList(PerfFlagKind.FpsLow, PerfFlagKind.LowOnTime), 170)
        };

        var m2p = new List<SeriesDto>();
        if (blocks.Any(b => b.M2pAvg is not null))
            m2p.Add(new SeriesDto("m2p", 0, Series(b => b.M2pAvg)));
        charts.Add(Chart(L.T("reports.metric.m2p"), L.T("reports.chart.m2p.subtitle"),
            m2p, "lines", "ms", L.T("perf.chart.empty"),
            MarkerList(PerfFlagKind.M2pHigh), 150));

        var costSeries = new List<SeriesDto>();
        // Only where the app showed frames; a block without any leaves a gap rather than a stale cost.
        if (blocks.Any(b => b.AppCpuAvg is not null))
            costSeries.Add(new SeriesDto(L.T("reports.series.appCpu"), 0,
                Series(b => b.AppFps is > 0 ? b.AppCpuAvg : null)));
        if (blocks.Any(b => b.WarpCostAvg is not null))
            costSeries.Add(new SeriesDto(L.T("reports.series.compositor"), 1, Series(b => b.WarpCostAvg)));

        // A frame costing over its slot is what this chart is for, whichever thread paid it.
        charts.Add(Chart(L.T("reports.chart.cost.title"), L.T("reports.chart.cost.subtitle"),
            costSeries, "lines", "ms", L.T("perf.chart.empty"), markers));

        var frames = L.T("reports.unit.frames");
        var lost = new List<SeriesDto>();
        if (blocks.Any(b => b.DropTotal > 0 || b.LateTop is > 0 || b.AppLate > 0))
        {
            // Drops, late compositor frames and late app frames are all frames lost, so they share one axis
            // as stacked series in a single chart.
            lost.Add(new(L.T("reports.metric.drops"), 0,
                blocks.Select(b => new PointDto(Math.Round(SecondsAt(b.ArrivedUtc)), b.DropTotal)).ToList(),
                frames));
            lost.Add(new(L.T("reports.metric.warpLate"), 2,
                blocks.Select(b => new PointDto(Math.Round(SecondsAt(b.ArrivedUtc)), b.LateTop ?? 0)).ToList(),
                frames));
            lost.Add(new(L.T("reports.metric.appLate"), 1,
                blocks.Select(b => new PointDto(Math.Round(SecondsAt(b.ArrivedUtc)), b.AppLate ?? 0)).ToList(),
                frames));
        }

        charts.Add(Chart(L.T("reports.chart.bad.title"), L.T("reports.chart.bad.subtitle"),
            lost, "columns", frames,
            L.T("reports.chart.bad.empty"),
            MarkerList(PerfFlagKind.MissedPairings), 130));

        // The panel lists only the last 200 flags, but the title counts all of them.
        var flags = _flags.TakeLast(200).Select(f => new FlagDto(f.StartSeconds, RecordsService.Clock(f.StartSeconds), f.Text)).ToList();
        return new ChartsDto(end, from, to, left, right, charts, flags, L.F("perf.flags.title", _flags.Count));
    }

    /// <summary>One flag's moment, with the service log around it.</summary>
    /// <remarks>
    /// The problem and its blocks come from ±120 s where everything else in the monitor uses 150 s, so the
    /// moment is what the bundle would say about that stretch, computed by the same step that builds one.
    /// The log stretch runs from the problem's own start rather than the window edge: a PTP step 140 s ago
    /// sits outside the 150 s window while the 90 Hz misses inside it, and what was wanted is the step.
    /// </remarks>
    [JsonRpcMethod("perf.monitor.moment")]
    public Task<MomentResultDto?> Moment(double seconds)
        => Task.Run(() =>
        {
            LiveSnapshot snap;
            LiveMonitor? monitor;
            // The null check follows the lock because _last is null until the first tick. The
            // null-forgiving operator only silences the compiler.
            lock (_gate) { snap = _last!; monitor = _monitor; }
            if (snap is null) return null;

            // A 240 s slice centred on the requested second: 120 s before it and 120 s after.
            var report = MomentInspector.Inspect(Slice(snap.BlocksSoFar,
                snap.StartedUtc.AddSeconds(seconds - MomentContextSeconds),
                snap.StartedUtc.AddSeconds(seconds + MomentContextSeconds)),
                snap.Events, snap.StartedUtc, snap.StartedUtc, "monitor", seconds);

            var dto = RecordsService.MomentFrom(report);
            // Once the capture has been saved or discarded there is no monitor left to read the
            // log from, so the moment is returned without log lines.
            if (monitor is null) return new MomentResultDto(dto, null, null);

            // The report's own time for the problem, so the log and the moment agree on when it was.
            var lines = monitor.LogAround(snap.StartedUtc.AddSeconds(report.Seconds));
            return new MomentResultDto(dto,
                lines?.Select(l => new LineDto(l, LogLines.Classify(l).ToString().ToLowerInvariant())).ToList(),
                lines is null ? L.T("perf.momentLog.rotated") : null);
        });

    /// <summary>Where the tail reads from. Never null once Start has run.</summary>
    [JsonRpcMethod("perf.log.info")]
    public LogInfoDto LogInfo()
        => new(_tail.Path, _debugBusy, MarkerSwitch.RenderLog.IsOn, MarkerSwitch.RenderLog.IsHeld, PoseDumpState());

    /// <summary>Render log switch. Returns the on state. Held wins and makes the write a no-op.</summary>
    [JsonRpcMethod("perf.log.setSwitch")]
    public SwitchDto SetSwitch(bool on)
    {
        var ok = MarkerSwitch.RenderLog.Set(on);
        return new SwitchDto(MarkerSwitch.RenderLog.IsOn, MarkerSwitch.RenderLog.IsHeld, ok);
    }

    /// <summary>The pose-dump switch. Same shape as SetSwitch.</summary>
    [JsonRpcMethod("perf.log.setPoseDump")]
    public PoseDumpDto SetPoseDump(bool on)
    {
        var ok = MarkerSwitch.PoseDump.Set(on);
        return PoseDumpState() with { Ok = ok };
    }

    /// <summary>The frame dumps already on disk, newest first. Empty when there are none.</summary>
    [JsonRpcMethod("perf.frames.list")]
    public IReadOnlyList<CaptureDto> FramesList()
        => FrameDump.List(20).Select(c
            => new CaptureDto(c.Name, c.Dir, c.Time.ToString("yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture), c.Frames,
                c.Note, c.CrossGpu, Output: c.Output)).ToList();

    /// <summary>One dump. Watches the service log itself and reports back as perf.frames.done.</summary>
    [JsonRpcMethod("perf.frames.capture")]
    public FrameDumpDto FramesCapture(int frames, string note)
    {
        // A private tail for the watcher, from the current end, so it never reads the shared one.
        var watch = new ServiceLogTail(Link.Core.LinkPaths.ServiceLog);
        long len = 0;
        // If the file cannot be read, the length stays 0 and the watcher reads the whole log from
        // the start.
        try { len = new FileInfo(watch.Path).Length; } catch { }
        watch.SeekTo(len);

        string waitFor;
        try
        {
            waitFor = FrameDump.Ask(frames, note, null);
        }
        catch (Exception ex)
        {
            return new FrameDumpDto(false, null, ex.Message);
        }

        _ = Task.Run(async () =>
        {
            var result = new FrameDump.Result(FrameDump.Outcome.None, null, 0, null);
            // The watcher polls every 500 ms for up to 20 s. It stops early once the outcome is
            // anything other than None or Pending.
            var until = DateTime.UtcNow + TimeSpan.FromSeconds(20);
            while (DateTime.UtcNow < until)
            {
                await Task.Delay(500);
                try
                {
                    result = FrameDump.Scan(watch.ReadNewLines(), waitFor, result);
                }
                catch { }
                if (result.Outcome != FrameDump.Outcome.None
                    && result.Outcome != FrameDump.Outcome.Pending)
                    break;
            }

            // Still pending when time runs out means "timeout", while never seeing any response
            // means "noResponse".
            var word = result.Outcome == FrameDump.Outcome.Written ? "written"
                : result.Outcome == FrameDump.Outcome.Failed ? "failed"
                : result.Outcome == FrameDump.Outcome.Pending ? "timeout"
                : "noResponse";

            Notify("perf.frames.done", new FrameDumpDoneDto(waitFor, word, result.Dir, result.Frames, result.Reason));
        });

        return new FrameDumpDto(true, waitFor);
    }

    private void SetLogActive(bool active)
    {
        lock (_gate)
        {
            _logActive = active;
            if (!active)
            {
                _logTimer?.Dispose();
                _logTimer = null;
                return;
            }

            // The backlog seek and the debug listener happen only the first time the log becomes
            // active. A later reopen carries on from where the tail stopped.
            if (!_logStarted)
            {
                // Only the last 256 KB: a long session's whole log would be too much to load.
                long length = 0;
                try { length = new FileInfo(_tail.Path).Length; } catch { }
                // Only the last 262144 bytes (256 KB) are read. A read that starts mid-file will
                // almost surely land inside a line, so that first partial line is dropped in Pump.
                _tail.SeekTo(Math.Max(0, length - Backlog));
                _skipPartial = length > Backlog;
                _logStarted = true;
                StartDebugOutput();
            }

            // The log is pumped every 500 ms, starting at once. ??= keeps a second activation from
            // stacking another timer.
            _logTimer ??= new Timer(_ => Pump(), null, 0, 500);
        }
    }

    /// <summary>Once, with the tail. No listener means the debug output is already taken; the page says so.</summary>
    private void StartDebugOutput()
    {
        _debug = DebugOutputListener.TryStart();
        if (_debug is null)
        {
            _debugBusy = true;
            return;
        }

        _debug.Received += (pid, message) =>
        {
            // One OutputDebugString can carry several lines. Each is its own thing to read.
            foreach (var line in DebugOutputListener.RuntimeLines(message))
            {
                _debugQueue.Enqueue((pid, line));
                while (_debugQueue.Count > MaxQueued) _debugQueue.TryDequeue(out _);
            }
        };
    }

    private readonly Dictionary<int, string> _processNames = new();
    private bool _debugBusy;

    /// <summary>Cached, so a chatty process costs one lookup. A pid that has gone still gets asked once.</summary>
    private string ProcessName(int pid)
    {
        if (_processNames.TryGetValue(pid, out var name)) return name;
        // A pid that cannot be resolved is cached as "?", so it is never looked up again.
        try { name = Process.GetProcessById(pid).ProcessName; } catch { name = "?"; }
        _processNames[pid] = name;
        return name;
    }

    private void Pump()
    {
        if (Interlocked.Exchange(ref _pumping, 1) == 1) return;
        try
        {
            lock (_gate)
            {
                if (!_logActive) return;
            }

            IEnumerable<string> lines = _tail.ReadNewLines();
            // Exactly one line is skipped, once, on the first read that returns anything.
            if (_skipPartial && lines.Any())
            {
                lines = lines.Skip(1);
                _skipPartial = false;
            }

            var packet = lines.Select(l => new LineDto(l, LogLines.Classify(l).ToString().ToLowerInvariant()))
                .ToList();

            while (_debugQueue.TryDequeue(out var item))
            {
                var name = ProcessName(item.pid);

                // The service's own output is already in its log file; everything else is shown with its process.
                if (name.Equals("viture-service", StringComparison.OrdinalIgnoreCase)) continue;

                packet.Add(new LineDto($"[{name} {item.pid}] {item.message}",
                    LogLines.Classify(item.message).ToString().ToLowerInvariant()));
            }

            if (packet.Count > 0) Notify("perf.log.lines", new LogLinesDto(packet));

            // Tell the page when the switch changed outside it.
            var on = MarkerSwitch.RenderLog.IsOn;
            var held = MarkerSwitch.RenderLog.IsHeld;
            // The last-known values start out null, so the first pump always sends the current
            // switch state.
            if (on != _lastSwitchOn || held != _lastSwitchHeld)
            {
                _lastSwitchOn = on;
                _lastSwitchHeld = held;
                Notify("perf.log.switch", new SwitchDto(on, held, true));
            }

            // A directory listing every two seconds, not on every pump, is often enough for the dump state.
            var now = Environment.TickCount64;
            if (now - _lastPoseDumpCheck >= 2000)
            {
                _lastPoseDumpCheck = now;
                var pose = PoseDumpState();
                // PoseDumpDto is a record, so a notification goes out only when the on state, the
                // held state or the file name actually changes.
                if (pose != _lastPoseDump)
                {
                    _lastPoseDump = pose;
                    Notify("perf.log.poseDump", pose);
                }
            }
        }
        catch (Exception ex)
        {
            HubLog.Write("perf", $"log pump failed: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _pumping, 0);
        }
    }

    /// <summary>File state, and the newest dump still on disk if the XR service is writing one right now.</summary>
    private static PoseDumpDto PoseDumpState()
    {
        var switch_ = MarkerSwitch.PoseDump;
        string? writing = null;
        try
        {
            writing = new DirectoryInfo(Link.Core.LinkPaths.XrRuntimeDataDir)
                .GetFiles("posedump-*.csv")
                .Select(f => { f.Refresh(); return f; })
                .Where(f => DateTime.Now - f.LastWriteTime < TimeSpan.FromSeconds(5))
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault()?.Name;
        }
        catch { }
        return new PoseDumpDto(switch_.IsOn, switch_.IsHeld, writing);
    }

    public void Start() { }

    public void Dispose()
    {
        DebugOutputListener? d;
        lock (_gate)
        {
            _tick?.Dispose();
            _logTimer?.Dispose();
            d = _debug;
        }
        d?.Dispose();

        // Dispose stops a capture that is still live, but leaves any unsaved capture on disk.
        try { _monitor?.Stop(); } catch { }
    }

    private const long Backlog = 262144;
    private const int MaxQueued = 20_000;
    private readonly ServiceLogTail _tail = new(Link.Core.LinkPaths.ServiceLog);

    private readonly ConcurrentQueue<(int pid, string message)> _debugQueue = new();
    private DebugOutputListener? _debug;

    private Timer? _logTimer;
    private bool _logStarted;
    private bool _skipPartial;
    private bool _logActive;
    private int _pumping;

    private bool? _lastSwitchOn;
    private bool? _lastSwitchHeld;
    private PoseDumpDto? _lastPoseDump;
    private long _lastPoseDumpCheck;

    /// <summary>Render log marker switch. Held is the Settings "Keep marker on" bit; Viture Debug folds it into Set.</summary>
    public sealed record SwitchDto(bool On, bool Held, bool Ok);

    /// <summary>Pose-dump switch and the file the XR service is writing, with Ok=false when the switch could not be set.</summary>
    public sealed record PoseDumpDto(bool On, bool Held, string? Writing, bool Ok = true);

    /// <summary>Whether the dump request went in, and its trigger. The outcome arrives later as perf.frames.done.</summary>
    public sealed record FrameDumpDto(bool Ok, string? Trigger, string? Error = null);

    /// <summary>One dump's outcome for the page to finish: written | timeout | failed | noResponse.</summary>
    public sealed record FrameDumpDoneDto(string Trigger, string Outcome, string? Dir, int Frames, string? Reason);

    /// <summary>Where the tail reads, for "Open in editor".</summary>
    public sealed record LogInfoDto(string Path, bool DebugBusy, bool SwitchOn, bool SwitchHeld, PoseDumpDto PoseDump);

    /// <summary>New lines only, so the page appends. A reply seeding the backlog on every switch would flash it.</summary>
    public sealed record LogLinesDto(IReadOnlyList<LineDto> Lines);

    public sealed record LineDto(string Text, string Kind);
    public sealed record CaptureDto(string Name, string Dir, string Time, int Frames, string Note, bool CrossGpu, string Output);

    /// <summary>One flag's moment and the matching slice of the log.</summary>
    public sealed record MomentResultDto(RecordsService.MomentDto Moment,
        IReadOnlyList<LineDto>? Log, string? LogNote);
}
