/*
 * Turns a loaded session report into chart and moment DTOs for the client: timeline charts from
 * the render log, knee charts from the last benchmark envelope, and one inspected frame moment.
 * Every timeline series except the bad-frames columns goes through Points, which maps block
 * arrival times to report seconds and inserts null-y gap points. The records.moment RPC method
 * loads a report, asks MomentInspector for the moment at a given second, and shapes it with
 * MomentFrom. All visible text comes from L.T/L.F keys.
 */
using Link.Core.Analysis;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Link.Core.Reports;
using StreamJsonRpc;

namespace Link.Backend.Services;

public sealed partial class RecordsService
{
    /// <summary>
    /// Returns an empty list when the report has no render log. Otherwise it builds up to four
    /// charts in a fixed order: FPS, M2P, cost and bad frames. M2P and cost are skipped when they
    /// have no data, but FPS and bad frames are always added. All four share one marker list and
    /// the x range 0..span.
    /// </summary>
    private static IReadOnlyList<ChartDto> BuildTimeline(SessionReport r) {
        var charts = new List<ChartDto>();
        if (!r.HasRenderLog)
            return charts;
        // Clamped to at least 1 so the x axis keeps a nonzero width even when EndSeconds is 0 or
        // negative.
        double span = Math.Max(1, r.EndSeconds);
        // Events whose Kind is "monitor" get no marker; every other event becomes one, flagged
        // when IsProblem is set.
        var markers = r.Events
            .Where(e => e.Kind != "monitor")
            .Select(e => new MarkerDto(r.SecondsOf(e.EpochMs), e.Message, e.IsProblem))
            .ToList();
        var blocks = r.Blocks;
        var noRef = Array.Empty<ReferenceDto>();
        string frames = L.T("reports.unit.frames");

        // FPS (what the viewer saw) ··· warp on-time (the PC's own readout).
        var fpsSeries = new List<SeriesDto> { new(L.T("reports.metric.appFps"), 0, Points(r, blocks, b => b.AppFps), "") };
        // OnTime is preferred, and DrawTop is used only when no block has OnTime. With neither,
        // the chart shows app FPS alone.
        if (blocks.Any(b => b.OnTime is not null))
            fpsSeries.Add(new SeriesDto(L.T("reports.series.warpOnTime"), 1, Points(r, blocks, b => b.OnTime), ""));
        else if (blocks.Any(b => b.DrawTop is not null))
            fpsSeries.Add(new SeriesDto(L.T("reports.series.warpFrames"), 1, Points(r, blocks, b => b.DrawTop), ""));
        charts.Add(new ChartDto(L.T("reports.chart.fps.title"), L.T("reports.chart.fps.subtitle"), fpsSeries, markers, noRef,
            "seconds", "lines", "fps", "",
            0, span, L.T("reports.chart.fps.empty"), 170, false, true));

        // M2P — motion-to-photon, where the logs carry it.
        var m2p = new List<SeriesDto>();
        // A mid average replaces the top/bottom pair outright; top and bottom are charted only
        // when no block carries a mid value.
        if (blocks.Any(b => b.M2pMidAvg is not null))
            m2p.Add(new SeriesDto("m2p", 0, Points(r, blocks, b => b.M2pMidAvg), ""));
        else
        {
            if (blocks.Any(b => b.M2pTopAvg is not null))
                m2p.Add(new SeriesDto(L.T("reports.series.screenTop"), 0, Points(r, blocks, b => b.M2pTopAvg), ""));
            if (blocks.Any(b => b.M2pBottomAvg is not null))
                m2p.Add(new SeriesDto(L.T("reports.series.screenBottom"), 1, Points(r, blocks, b => b.M2pBottomAvg), ""));
        }
        if (m2p.Count > 0)
            charts.Add(new ChartDto(L.T("reports.metric.m2p"), L.T("reports.chart.m2p.subtitle"), m2p, markers, noRef,
                "seconds", "lines", "ms", "",
                0, span, L.T("reports.chart.m2p.empty"), 150, false, true));

        // Cost — app CPU and the compositor's own synthesis cost (skip frames with FPS=0: no work).
        var cost = new List<SeriesDto>();
        // The pattern `is > 0` is false for null as well as for 0, so CPU is blanked for blocks
        // with no FPS reading and for idle blocks.
        if (blocks.Any(b => b.AppCpuAvg is not null))
            cost.Add(new SeriesDto(L.T("reports.series.appCpu"), 0, Points(r, blocks, b => b.AppFps is > 0 ? b.AppCpuAvg : null), ""));
        if (blocks.Any(b => b.WarpCostAvg is not null))
            cost.Add(new SeriesDto(L.T("reports.series.compositor"), 1, Points(r, blocks, b => b.WarpCostAvg), ""));
        if (cost.Count > 0)
            charts.Add(new ChartDto(L.T("reports.chart.cost.title"), L.T("reports.chart.cost.subtitle"), cost, markers, noRef,
                "seconds", "lines", "ms", "",
                0, span, L.T("reports.chart.cost.empty"), 150, false, true));

        // Bad frames — compositor drops against app-submitter lates.
        var bad = blocks.Any(b => b.DropTotal > 0 || (b.LateTop ?? 0) > 0 || (b.AppLate ?? 0) > 0)
            ? new List<SeriesDto>
            {
                new(L.T("reports.metric.drops"), 0, blocks.Select(b => new PointDto(Math.Round(r.SecondsOf(b.ArrivedUtc)), b.DropTotal)).ToList(), frames),
                new(L.T("reports.metric.warpLate"), 2, blocks.Select(b => new PointDto(Math.Round(r.SecondsOf(b.ArrivedUtc)), b.LateTop ?? 0)).ToList(), frames),
                new(L.T("reports.metric.appLate"), 1, blocks.Select(b => new PointDto(Math.Round(r.SecondsOf(b.ArrivedUtc)), b.AppLate ?? 0)).ToList(), frames),
            }
            : new List<SeriesDto>();
        // Unlike Points, these columns use rounded seconds, insert no gap points and turn null
        // counts into 0. When no block has any drop or late frame, the chart is still added with
        // no series so its empty text shows.
        charts.Add(new ChartDto(L.T("reports.chart.bad.title"), L.T("reports.chart.bad.subtitle"), bad, markers, noRef,
            "seconds", "columns", frames, "",
            0, span, L.T("reports.chart.bad.empty"), 130, false, true));
        return charts;
    }

    /// Points of one nullable series over the render log, with a gap marker (null y) wherever two
    /// consecutive blocks are more than ~2.5 s apart — capture pauses show as chart gaps.
    internal static List<PointDto> Points(SessionReport r, IReadOnlyList<RenderLogBlock> blocks, Func<RenderLogBlock, double?> pick) {
        // The extra 8 slots are only an initial capacity guess; more gap points simply grow the
        // list.
        var points = new List<PointDto>(blocks.Count + 8);
        // Null for the first block, so no gap point is ever placed before the first point.
        double? previous = null;
        foreach (var b in blocks) {
            double x = r.SecondsOf(b.ArrivedUtc);
            // Blocks at 10.0 s and 14.0 s give a null point at 12.0 s between them; a gap of
            // exactly 2.5 s adds nothing.
            if (previous is not null && x - previous.Value > 2.5)
                points.Add(new PointDto((previous.Value + x) / 2, null));
            points.Add(new PointDto(x, pick(b)));
            previous = x;
        }
        return points;
    }

    /// <summary>
    /// Overload resolution picks this version for lambdas returning int?; it widens each value to
    /// double? and keeps null as null.
    /// </summary>
    private static List<PointDto> Points(SessionReport r, IReadOnlyList<RenderLogBlock> blocks, Func<RenderLogBlock, int?> pick)
        => Points(r, blocks, b => pick(b) is { } v ? v : (double?)null);

    /// Every benchmark workload in the newest envelope as a knee chart: offered load on x, app
    /// FPS (and runtime FPS where instrumented) on y, knee and collapse marked. The envelope's
    /// header (device panel refresh, budgets) rides along.
    private static void BuildBenchmarks(SessionReport r, out string header, out IReadOnlyList<ChartDto> charts) {
        var list = new List<ChartDto>();
        header = "";
        // Only the last entry in r.Benchmarks is charted; earlier envelopes are ignored.
        var bench = r.Benchmarks.LastOrDefault();
        // Both out parameters are assigned on every path, here as an empty header and no charts.
        if (bench is null) { charts = list; return; }
        // Null or empty parts are dropped before joining, so missing fields leave no stray
        // separators.
        header = string.Join("  ·  ",
            new[] { bench.DeviceModel, bench.GraphicsApi, bench.RefreshHz is { } h ? L.F("reports.bench.panel", $"{bench.RefreshHz:0}") : null,
                bench.BudgetMs is { } b ? L.F("reports.bench.budget", $"{bench.BudgetMs:0.0}") : null,
                bench.BaselineAppFps is { } base0 ? L.F("reports.bench.baseline", $"{bench.BaselineAppFps:0}") : null,
                bench.SchemaVersion is { } v ? L.F("reports.bench.schema", bench.SchemaVersion) : null }.Where(s => !string.IsNullOrEmpty(s)));
        // Workloads with no rungs produce no chart.
        foreach (var w in bench.Workloads.Where(w => w.Rungs.Count > 0)) {
            var series = new List<SeriesDto> {
                new(L.T("reports.metric.appFps"), 0, w.Rungs.Select(x => new PointDto(x.Load, x.AppFps)).ToList(), "fps"),
            };
            // A runtime series is added only when at least one rung has a positive runtime FPS;
            // rungs without runtime data get a null y.
            if (w.Rungs.Any(x => x.RuntimeAvailable && x.RuntimeFps is > 0))
                series.Add(new SeriesDto(L.T("reports.series.runtimeFps"), 1, w.Rungs.Select(x => new PointDto(x.Load, x.RuntimeAvailable ? x.RuntimeFps : null)).ToList(), "fps"));
            var markers = new List<MarkerDto>();
            // Marker x values are load values, the same units as the rung x axis.
            if (w.HasKnee)
                markers.Add(new(w.KneeLoad, L.F("reports.bench.kneeMarker", w.KneeLoad), false));
            if (w.CollapseLoad > 0)
                markers.Add(new(w.CollapseLoad, L.F("reports.bench.collapseMarker", w.CollapseLoad), false));
            var refs = new List<ReferenceDto>();
            // A reference line at the panel refresh rate is drawn only when RefreshHz is set and
            // positive.
            if (bench.RefreshHz is > 0)
                refs.Add(new(bench.RefreshHz.Value, L.F("reports.bench.panel", $"{bench.RefreshHz:0}")));
            // With a knee, the bottleneck is appended unless it is empty or "Indeterminate".
            // Without a knee, phase "auto-partial" selects its own message. The rung count is
            // always appended.
            string subtitle = (w.HasKnee
                ? L.F("reports.bench.knee", w.KneeLoad, w.Unit) + (string.IsNullOrEmpty(w.BottleneckAtKnee) || w.BottleneckAtKnee == "Indeterminate" ? "" : " · " + L.F("reports.bench.bottleneck", w.BottleneckAtKnee))
                : w.Phase == "auto-partial" ? L.T("reports.bench.noKneePartial") : L.T("reports.bench.noKnee")) + " · " + L.F("reports.bench.rungs", w.Rungs.Count);
            // The x axis is logarithmic with a null range, unlike the fixed 0..span of the
            // timeline charts.
            list.Add(new ChartDto(w.DisplayName, subtitle, series, markers, refs,
                "log", "lines", "fps", w.Unit,
                null, null, L.T("reports.chart.noPoints"), 190, false, false));
        }
        charts = list;
    }

    /// Shape one frame moment for the Frame view — which block, where, and what was
    /// diagnosable there.
    public static MomentDto MomentFrom(MomentReport m) {
        // Formats a value with an optional trailing unit, or returns the localized null
        // placeholder.
        string nullDash(double? v, string? u = null) => v is { } x ? Html.Num(x) + (string.IsNullOrEmpty(u) ? "" : " " + u) : L.T("moment.nullValue");

        // Single fields become chips and the rest become avg/min/max stats; a section left with
        // neither is dropped.
        var fields = m.Fields
            .Select(section => {
                string title = L.T("moment.field.section." + section.Name);
                // If the lookup result still starts with the key prefix, the raw section name is
                // used as the title.
                if (title.StartsWith("moment.field.", StringComparison.Ordinal)) title = section.Name;
                return new FieldSectionDto(title,
                    section.Fields.Where(f => f.IsSingle)
                        .Select(f => new FieldChipDto(LocalizedFieldLabel(f), FieldLabel(f), nullDash(f.Value)))
                        .ToList(),
                    section.Fields.Where(f => !f.IsSingle)
                        .Select(f => new FieldStatDto(LocalizedFieldLabel(f), FieldLabel(f), nullDash(f.Avg), nullDash(f.Min), nullDash(f.Max)))
                        .ToList());
            })
            .Where(s => s.Counts.Count > 0 || s.Stats.Count > 0)
            .ToList();

        // Frame numbers use the invariant culture; the slot shows as "+n" or, when absent, as a
        // dash.
        var lateFrames = m.LateFrames.Select(f => new LateFrameDto(
            f.Frame.ToString(System.Globalization.CultureInfo.InvariantCulture),
            f.Slot is { } s ? "+" + s.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—",
            nullDash(f.Cpu), nullDash(f.Bridge), nullDash(f.Gpu), nullDash(f.Done))).ToList();

        // Info severity maps to "i" and every other severity to "!". The summary line joins the
        // clock with the block label, leaving out empty parts.
        return new MomentDto(
            m.Seconds,
            "+" + Clock(m.Seconds),
            string.Join("  ·  ", new[] { m.Clock, m.BlockIndex is { } i ? L.F("reports.moment.block", i) : L.T("reports.moment.noBlock") }.Where(s => !string.IsNullOrEmpty(s))),
            m.Insights.Select(x => new InsightDto(
                x.Severity == FindingSeverity.Info ? "i" : "!",
                x.Severity.ToString(),
                x.Text)).ToList(),
            m.Metrics.Select(x => new MomentMetricDto(
                x.Label,
                nullDash(x.Value, x.Unit), nullDash(x.Previous, x.Unit), nullDash(x.Typical, x.Unit),
                x.Notable)).ToList(),
            lateFrames,
            L.F("reports.moment.lateFrames", lateFrames.Count),
            m.Events.Select(e => new MomentEventDto("+" + Clock(e.Offset), e.Message, e.IsProblem)).ToList(),
            string.Join(Environment.NewLine, m.RawLines),
            fields,
            m.PreviousSeconds,
            m.NextSeconds);
    }

    /// <summary>
    /// Task.Run moves the synchronous load and inspection off the RPC caller's thread.
    /// </summary>
    [JsonRpcMethod("records.moment")]    public Task<MomentDto> Moment(string directory, bool imported, double seconds)      => Task.Run(() => MomentFrom(MomentInspector.Inspect(Load(directory, imported), seconds)));
}
