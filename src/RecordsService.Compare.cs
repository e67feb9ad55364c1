/*
 * Builds two views over stored sessions for the RPC client. `Compare` loads a report and an
 * analysis for each requested directory and sorts them by start time. It then turns them into
 * columns, a fixed ladder of metric rows and overlay charts, and only the first `MaxOverlay`
 * columns get chart series. `Fleet` runs an analysis for every stored session, skips any that
 * fail, and lets `FleetSummary` group them into devices and recurring issues. Both endpoints do
 * their work inside `Task.Run`.
 */
using System.Globalization;
using Link.Core.Analysis;
using Link.Core.Reports;
using Link.Core.Localization;
using StreamJsonRpc;

namespace Link.Backend.Services;

public sealed partial class RecordsService
{
    /// <summary>
    /// `imported` is read by the same index as `directories`, so it must be at least as long as
    /// `directories` or the call throws.
    /// </summary>
    [JsonRpcMethod("records.compare")]
    public Task<ComparisonDto> Compare(string[] directories, bool[] imported) => Task.Run(() =>
    {
        // Each report is paired with its analysis before sorting, so the two lists stay aligned
        // afterwards. Sessions with no UTC start sort first, and because `OrderBy` is stable, ties
        // keep the order they were requested in.
        var loaded = directories.Select((d, i) => (Report: Load(d, imported[i]), Analysis: AnalysisFor(d, imported[i]))).OrderBy(x => x.Report.StartedUtc ?? DateTime.MinValue).ToList();
        var reports = loaded.Select(x => x.Report).ToList();
        var analyses = loaded.Select(x => x.Analysis).ToList();
        var imp = L.T("reports.badge.imported");
        // A column's title is its local start time, or its `Id` if that is missing. Only columns
        // below `MaxOverlay` get an overlay index; later columns get null and have no chart
        // colour.
        var columns = reports.Select((r, i) => new CompareColumnDto(r.StartedLocal?.ToString("MM-dd HH:mm") ?? r.Id, r.PlanName + (r.Imported ? " · " + imp : ""), i < MaxOverlay ? i : null)).ToList();
        var title = L.F("reports.compare.title", reports.Count);
        // The longer note, which names the total and the cap, is used only when there are more
        // reports than the overlay can show.
        var sub = reports.Count > MaxOverlay ? L.F("reports.compare.noteMany", reports.Count, MaxOverlay) : L.T("reports.compare.note");
        return new ComparisonDto(title, sub, columns, BuildRows(reports, analyses), BuildCompareCharts(reports, columns));
    });

    /// The metric ladder, one row per metric in fixed order across every column.
    private static IReadOnlyList<CompareRowDto> BuildRows(IReadOnlyList<SessionReport> reports, IReadOnlyList<SessionAnalysis> analyses)
    {
        var rows = new List<CompareRowDto>();
        var bestBadge = L.T("reports.compare.best");
        var worstBadge = L.T("reports.compare.worst");
        // The local helpers all append to `rows`, so rows appear in the order they are called.
        // Section rows carry no cells.
        void section(string title) => rows.Add(new CompareRowDto(title, null, false, null, Better.None, section: true));
        // Text rows get the best badge but no direction (`Better.None`), and a null value leaves
        // that column's cell empty.
        void text(string label, Func<SessionReport, string?> value) => rows.Add(new CompareRowDto(label, reports.Select(value).ToList(), false, bestBadge, Better.None));
        // Numbers are formatted with the invariant culture, so decimals always use a dot. A null
        // value gives a null cell. Only number rows get the worst badge and the format string.
        void number(string label, Func<SessionReport, double?> value, string format, string unit, Better better) =>
            rows.Add(new CompareRowDto(label, reports.Select(r => value(r) is { } d ? new CompareCellDto(d.ToString(format, CultureInfo.InvariantCulture), unit) : null).ToList(), true, bestBadge, better, format, worstBadge));

        section(L.T("reports.compare.section.session"));
        text(L.T("reports.compare.outcome"), r => OutcomeText(r.Outcome));
        text(L.T("reports.compare.duration"), r => r.Duration is { } d ? Clock(d.TotalSeconds) : null);
        text(L.T("reports.compare.glasses"), r => r.GlassesModel is { } m ? m + (r.GlassesDisplayMode is { } dm ? $" {dm} {r.GlassesDisplayHz} Hz" : "") : null);
        text(L.T("reports.compare.firmware"), r => r.GlassesFirmware);
        text("Runtime", r => r.RuntimeVersion);

        // Outcome analysis per column: verdict, issues, unplugs, crashes and steady-state warp figures.
        var byReport = reports.Select((r, i) => (r, analyses[i])).ToDictionary(x => x.r, x => x.Item2);
        section(L.T("reports.compare.section.analysis"));
        // `byReport` is keyed by report instance, so these lookups work only because the lambdas
        // receive the same objects that are in `reports`.
        text(L.T("reports.compare.verdict"), r => Dto(byReport[r]).VerdictLabel);
        // Counts become doubles through the `double?` parameter and print with format "0". Three
        // findings, for example, show as "3".
        number(L.T("reports.compare.issueCount"), r => byReport[r].Findings.Count, "0", "", Better.Lower);
        number(L.T("reports.compare.unplugs"), r => byReport[r].UserOpts.Count, "0", "", Better.None);
        number(L.T("reports.compare.crashes"), r => byReport[r].Crashes.Count, "0", "", Better.Lower);
        number(L.T("reports.compare.warpLateSteady"), r => byReport[r].BenchmarkQuality is { } q ? q.WarpLatePct : null, "0.##", "%", Better.Lower);
        number(L.T("reports.compare.warpDropsSteady"), r => byReport[r].BenchmarkQuality is { } q ? q.WarpDropsPerMinute : null, "0", L.T("reports.unit.frames"), Better.Lower);

        section(L.T("reports.compare.section.device"));
        text(L.T("reports.compare.model"), r => r.DeviceModel);
        text(L.T("reports.compare.cpu"), r => ShortCpu(r.Cpu));
        text(L.T("reports.compare.gpu"), r => ShortGpu(r.Gpu));
        text(L.T("reports.compare.os"), r => r.Os);

        var fpm = L.T("reports.unit.framesPerMinute");
        section(L.T("reports.compare.section.runtime"));
        // A render log of zero seconds or less shows an empty cell rather than "0".
        number(L.T("reports.compare.diagData"), r => r.Kpis.RenderLogSeconds > 0 ? (double?)r.Kpis.RenderLogSeconds : null, "0", L.T("reports.unit.seconds"), Better.None);
        // Only the most recent benchmark is used. A report with no benchmarks gets an empty cell.
        number(L.T("reports.kpi.baseline"), r => r.Benchmarks.LastOrDefault()?.BaselineAppFps, "0", "fps", Better.Higher);
        number(L.T("reports.compare.appFpsAvg"), r => r.Kpis.AppFpsAvg, "0.0", "fps", Better.Higher);
        number(L.T("reports.compare.appFpsLow5"), r => r.Kpis.AppFpsLow5, "0", "fps", Better.Higher);
        number(L.T("reports.metric.warpOnTime"), r => r.Kpis.WarpOnTimePct, "0.0", "%", Better.Higher);
        number(L.T("reports.metric.drops"), r => r.Kpis.DropsPerMinute, "0.#", fpm, Better.Lower);
        number(L.T("reports.metric.appLate"), r => r.Kpis.AppLatePerMinute, "0.#", fpm, Better.Lower);
        number(L.T("reports.metric.m2p"), r => r.Kpis.M2pAvgMs, "0.0", "ms", Better.Lower);
        number(L.T("reports.compare.appCost"), r => r.Kpis.AppCostAvgMs, "0.0", "ms", Better.Lower);
        // Sessions with plan kind "benchmark-only" leave problem events blank rather than showing
        // a count.
        number(L.T("reports.metric.problems"), r => r.PlanKind == "benchmark-only" ? null : r.Kpis.ProblemEvents, "0", L.T("reports.unit.events"), Better.Lower);

        // Knee load per workload: the one number that compares renderer cost.
        var workloads = reports.SelectMany(r => r.Benchmarks.LastOrDefault()?.Workloads ?? []).GroupBy(w => w.Id).Select(g => (Id: g.Key, Name: g.First().DisplayName, Unit: g.First().Unit)).ToList();
        // Workloads are gathered from every report's last benchmark and grouped by `Id`; the
        // display name and unit come from the first report that has each one. The knee section is
        // added only if at least one workload exists.
        if (workloads.Count > 0)
        {
            section(L.T("reports.compare.section.knee"));
            foreach (var w in workloads)
            {
                // When a workload's KPI key is "switch", the cell shows the load at the switch
                // point inside the knee. Otherwise it shows the plain knee load. A report that
                // lacks the workload gets a null cell.
                number(w.Name, r => r.Benchmarks.LastOrDefault()?.Workloads.FirstOrDefault(q => q.Id == w.Id)?.Kpi?.Key == "switch" ? r.Benchmarks.Last().Workloads.First(q => q.Id == w.Id).Knee?.Switch?.Load : r.Benchmarks.LastOrDefault()?.Workloads.FirstOrDefault(q => q.Id == w.Id)?.Knee?.Load, "0", w.Unit, Better.Higher);
            }
        }

        return rows;
    }

    /// A frame-rate overlay across the compared tests plus one load curve per
    /// benchmark workload.
    private static IReadOnlyList<ChartDto> BuildCompareCharts(IReadOnlyList<SessionReport> reports, IReadOnlyList<CompareColumnDto> columns)
    {
        var palette = MaxOverlay;
        var charts = new List<ChartDto>();
        // Only the first `palette` reports are considered, and those without a render log are
        // skipped. Each series keeps its original index `t.i`, so its colour still matches its
        // column when an earlier report is skipped.
        var series = reports.Take(palette).Select((r, i) => (r, i)).Where(t => t.r.HasRenderLog)
            .Select(t => new SeriesDto(columns[t.i].Title, t.i, Points(t.r, t.r.Blocks, b => b.AppFps), "fps")).ToList();
        // With no render logs, the extent falls back to 1. The pan hint is added only when the
        // longest log runs past 180 seconds.
        var extent = reports.Take(palette).Where(r => r.HasRenderLog).Select(r => r.EndSeconds).DefaultIfEmpty(1).Max();
        var sub = L.Then(L.T("reports.compare.chart.fps.subtitle"), extent > 180 ? L.T("reports.compare.chart.fps.panHint") : "");
        charts.Add(new ChartDto(L.T("reports.compare.chart.fps.title"), sub, series, [], [], "seconds", "lines", "fps", "", 0, Math.Max(1, extent), L.F("reports.compare.chart.fps.empty", palette), 190, Panned: true, ViewportScaled: true));

        // One load chart is built per distinct workload `Id`, taken only from the reports that fit
        // in the overlay.
        foreach (var id in reports.Take(palette).SelectMany(r => r.Benchmarks.LastOrDefault()?.Workloads ?? []).Select(w => w.Id).Distinct().ToList())
        {
            var name = id;
            var unit = "";
            var per = new List<SeriesDto>();
            for (var i = 0; i < Math.Min(palette, reports.Count); i++)
            {
                var w = reports[i].Benchmarks.LastOrDefault()?.Workloads.FirstOrDefault(q => q.Id == id);
                // Workloads with no rungs are skipped. The chart name and unit end up coming from
                // the last report that has rungs for this `Id`; if none do, the name stays the raw
                // `Id`.
                if (w is not { Rungs.Count: > 0 }) continue;
                name = w.DisplayName;
                unit = w.Unit;
                per.Add(new SeriesDto(columns[i].Title, i, w.Rungs.Select(x => new PointDto(x.Load, x.AppFps)).ToList(), "fps"));
            }
            // A workload with no plottable series gets no chart at all.
            if (per.Count > 0)
                charts.Add(new ChartDto(name, L.T("reports.compare.chart.load.subtitle"), per, [], [], "log", "lines", "fps", unit, null, null, L.T("reports.chart.noPoints"), 190, Panned: true));
        }
        return charts;
    }


    /// The fleet comparison: every measured device with a verdict and the
    /// recurring issues. Run off the UI thread, the session index can be
    /// hundreds of entries.
    [JsonRpcMethod("records.fleet")]
    public Task<FleetDto> Fleet() => Task.Run(() =>
    {
        var records = new List<FleetRecord>();
        foreach (var entry in _store.List())
        {
            // A session whose analysis throws is silently left out, so `total` counts only the
            // sessions that could be read.
            try { records.Add(new FleetRecord(entry.Directory, entry.StartedUtc, entry.Imported, AnalysisFor(entry.Directory, entry.Imported))); }
            catch { /* unreadable session: left out */ }
        }
        var devices = FleetSummary.Devices(records);
        var total = records.Count;
        // Devices whose verdict is `NeedsData` or `NotSupported` are counted as hidden and
        // reported in the summary line.
        var hidden = devices.Count(d => d.Verdict is AnalysisVerdict.NeedsData or AnalysisVerdict.NotSupported);
        // Each issue's share is the fraction of devices that have it. For example, 3 of 12 devices
        // gives 0.25. The guard returns 0 when there are no devices.
        var issues = FleetSummary.Issues(devices).Select(i => new FleetIssueDto(
            i.Code, i.Severity == FindingSeverity.Info ? "i" : "!", i.Severity.ToString(),
            FleetSummary.CodeName(i.Code), L.F("reports.fleet.issueCount", i.Devices.Count, devices.Count),
            devices.Count == 0 ? 0 : (double)i.Devices.Count / devices.Count,
            string.Join(L.T("analysis.listSeparator"), i.Devices.Select(Heading)))).ToList();
        var rows = devices.Select(d =>
        {
            // The model is shown only when the device has a family; otherwise the model is left
            // out of the subtitle.
            var model = d.Family is null ? null : d.Model;
            // The singular string is chosen when a device has exactly one record.
            var records = d.Records.Count == 1 ? L.F("reports.fleet.recordsOne", d.Records.Count) : L.F("reports.fleet.records", d.Records.Count);
            // Empty or whitespace parts are dropped before joining with " · ", so a missing CPU
            // leaves no double separator.
            var sub = string.Join(" · ", new[] { model, ShortCpu(d.Cpu), ShortGpu(d.Gpu), records }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // The averages are looked up by metric key and formatted by `Avg`. The first record's
            // directory is the one sent with the row.
            return new FleetDeviceDto(Heading(d), sub, d.Verdict.ToString(), VerdictText(d.Verdict), Avg(d.Average("baselineAppFps"), "0", ""), Avg(d.Average("warpLatePctSteady"), "0.##", "%"), Avg(d.Average("warpDropsPerMinuteSteady"), "0.#", ""),
                d.IssueCodes.Count == 0 ? "" : L.F("reports.fleet.issuesLine", string.Join(L.T("analysis.listSeparator"), d.IssueCodes.Select(FleetSummary.CodeName))), d.Records[0].Directory, d.IssueCodes, d.GpuVendor);
        }).ToList();
        // The summary line reports the device count, the number of readable sessions and the
        // number of hidden devices.
        return new FleetDto(L.F("reports.fleet.summary", devices.Count, total, hidden), issues, rows, L.T("reports.fleet.otherGpu"));
    });
}
