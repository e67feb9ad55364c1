/*
 * Turns one loaded session report into a SessionAnalysis. Each group of rules adds findings that
 * carry session times in seconds and arguments as invariant-culture strings. The findings are then
 * sorted by severity, the non-Info ones are counted as issues, and a verdict is chosen. The
 * counters gather the render-log KPIs and the steady-state warp figures that Steady computes from
 * blocks after the warm-up. AnalyzeDirectory loads a folder through SessionReport.Load, runs
 * Analyze and tries to store the result.
 */
using System.Globalization;
using Link.Core.Logs;
using Link.Core.Reports;

namespace Link.Core.Analysis;

/// <summary>The diagnostic rules over one session: how it ended, what the runtime reported during it,
/// the render-log figures against the validator's budgets, and the checks taken before it.</summary>
public static class SessionAnalyzer
{
    // The validator's budgets; the KPI tiles flag at the same lines.
    const double OnTimeWarnPct = 95, OnTimeCriticalPct = 80, DropsWarnPerMinute = 5, AppFpsWarnShare = 0.9, M2pWarnMs = 30;
    // The first seconds are the app's warm-up and stay out of the steady-state figures.
    const double WarmupSeconds = 10;
    /// <summary>
    /// Caps only the times attached to each finding: with 120 crashes the finding lists the first
    /// 50, while the Crashes list keeps all 120.
    /// </summary>
    const int MaxTimes = 50;

    /// <summary>Loads the folder, analyses it and stores the result as its analysis.json (best effort: a
    /// read-only folder still gets its reading).</summary>
    public static SessionAnalysis AnalyzeDirectory(string directory, bool imported)
    {
        var a = Analyze(SessionReport.Load(directory, imported));
        // Only IO and access errors are swallowed, so a read-only folder still returns its
        // reading, just unstored.
        try { a.Write(directory); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return a;
    }

    public static SessionAnalysis Analyze(SessionReport r)
    {
        var findings = new List<Finding>();
        // Arguments go through the invariant culture, so the stored strings don't change with the
        // machine's locale; a null argument becomes an empty string.
        void add(string code, FindingSeverity severity, IEnumerable<double>? times = null, params object?[] args) =>
            findings.Add(new Finding(code, severity, (times ?? Enumerable.Empty<double>()).Take(MaxTimes).ToList(),
                args.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture) ?? "").ToList()));
        string n(double? v, string format) => v?.ToString(format, CultureInfo.InvariantCulture) ?? "";
        // Times are session seconds from SecondsOf, rounded to one decimal.
        IEnumerable<double> eventTimes(string code) => r.Events.Where(e => e.Code == code).Select(e => Math.Round(r.SecondsOf(e.EpochMs), 1));
        IEnumerable<double> blockTimes(Func<RenderLogBlock, bool> bad) => r.Blocks.Where(bad).Select(b => Math.Round(r.SecondsOf(b.ArrivedUtc), 1));

        // How it ended.
        bool neverStarted = r.SessionFailures.Count > 0 && r.SessionStarts == 0;
        if (r.Outcome == "failed") add("session.failed", FindingSeverity.Critical, null, r.FailureMessage ?? "");
        // The else makes neverStarted and startFailures exclusive: a session with failures but no
        // start gets only the critical one.
        if (neverStarted) add("session.neverStarted", FindingSeverity.Critical, null, r.SessionFailures[0]);
        else if (r.SessionFailures.Count > 0) add("session.startFailures", FindingSeverity.Warning, null, r.SessionFailures.Count, r.SessionStarts);
        if (r.Outcome == "aborted") add("session.aborted", FindingSeverity.Info);

        // What the runtime reported.
        var crashes = eventTimes("app.crash").ToList();
        var unplugs = eventTimes("glasses.detach").ToList();
        if (crashes.Count > 0) add("app.crash", FindingSeverity.Critical, crashes, crashes.Count);
        if (eventTimes("runtime.down").ToList() is { Count: > 0 } downs) add("runtime.down", FindingSeverity.Critical, downs, downs.Count);
        if (eventTimes("compositor.stall").ToList() is { Count: > 0 } stalls) add("runtime.stall", FindingSeverity.Warning, stalls, stalls.Count);
        if (eventTimes("ptp.step").ToList() is { Count: > 0 } steps) add("clock.ptpStep", FindingSeverity.Warning, steps, steps.Count);
        if (unplugs.Count > 0) add("glasses.unplugged", FindingSeverity.Info, unplugs, unplugs.Count);

        // The render-log figures.
        var k = r.Kpis;
        // A render log whose blocks carry none of the three figures leads to data.notMeasurable.
        // Without a render log, data.noRenderLog is added unless the plan is benchmark-only or the
        // session never started.
        bool measurable = r.Blocks.Any(b => b.AppFps is not null || b.OnTime is not null || b.DrawTop is not null);
        if (measurable)
        {
            // The overall share picks the severity: 85 is a warning and 78 is critical. The listed
            // times are blocks whose own share is under 95, such as OnTime 90 of DrawTop 100.
            // Blocks without DrawTop are skipped.
            if (k.WarpOnTimePct is { } onTime && onTime < OnTimeWarnPct)
                add("warp.onTime", onTime < OnTimeCriticalPct ? FindingSeverity.Critical : FindingSeverity.Warning,
                    blockTimes(b => b.OnTime is { } o && b.DrawTop is > 0 && 100.0 * o / b.DrawTop.Value < OnTimeWarnPct), n(onTime, "0.0"));
            if (k.DropsPerMinute is { } drops && drops > DropsWarnPerMinute)
                add("warp.drops", FindingSeverity.Warning, blockTimes(b => b.DropTotal > 0), n(drops, "0.#"), k.DropTotal ?? 0);
            // At 60 Hz the line is 54 fps, so an average of 50 flags. Blocks whose AppFps is null
            // compare false and are not listed.
            if (r.GlassesDisplayHz is > 0 and var hz && k.AppFpsAvg is { } fps && fps < hz * AppFpsWarnShare)
                add("app.fpsLow", FindingSeverity.Warning, blockTimes(b => b.AppFps < hz * AppFpsWarnShare), n(fps, "0"), hz);
            if (k.M2pAvgMs is { } m2p && m2p > M2pWarnMs)
                add("m2p.high", FindingSeverity.Warning, null, n(m2p, "0.0"));
        }
        else if (r.HasRenderLog) add("data.notMeasurable", FindingSeverity.Info);
        else if (r.PlanKind != "benchmark-only" && !neverStarted) add("data.noRenderLog", FindingSeverity.Info);

        // Checks that failed before the run.
        var failedChecks = r.CheckStatuses.Where(c => c.Value.Equals("fail", StringComparison.OrdinalIgnoreCase)
            || c.Value.Equals("failed", StringComparison.OrdinalIgnoreCase) || c.Value.Equals("error", StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Key).ToList();
        if (failedChecks.Count > 0) add("check.failed", FindingSeverity.Warning, null, string.Join(", ", failedChecks));

        // Steady returns null when no warps were drawn, and then the two steady counters below are
        // left out.
        var quality = Steady(r);
        var counters = new Dictionary<string, double>
        {
            ["renderLogSeconds"] = k.RenderLogSeconds,
            ["problemEvents"] = k.ProblemEvents,
            ["crashes"] = crashes.Count,
            ["unplugs"] = unplugs.Count,
        };
        // A missing, NaN or infinite figure leaves its key absent instead of storing a bad value.
        // Others are rounded to three decimals.
        void counter(string key, double? v) { if (v is { } x && double.IsFinite(x)) counters[key] = Math.Round(x, 3); }
        counter("appFpsAvg", k.AppFpsAvg);
        counter("appFpsLow5", k.AppFpsLow5);
        counter("warpOnTimePct", k.WarpOnTimePct);
        counter("dropsPerMinute", k.DropsPerMinute);
        counter("appLatePerMinute", k.AppLatePerMinute);
        counter("m2pAvgMs", k.M2pAvgMs);
        // Only the last benchmark's baseline is kept.
        counter("baselineAppFps", r.Benchmarks.LastOrDefault()?.BaselineAppFps);
        counter("warpLatePctSteady", quality?.WarpLatePct);
        counter("warpDropsPerMinuteSteady", quality?.WarpDropsPerMinute);

        var ordered = findings.OrderByDescending(f => f.Severity).ToList();
        // Info findings such as an unplug or an abort don't count, so such a session can still be
        // Healthy.
        int issues = ordered.Count(f => f.Severity != FindingSeverity.Info);
        // The checks run in order. Failure wins first. Next, no measurable blocks and no
        // benchmarks gives NotSupported or NeedsData, even when crash findings exist. Only then do
        // issues decide.
        var verdict = r.Outcome == "failed" || neverStarted ? AnalysisVerdict.Failed
            : !measurable && r.Benchmarks.Count == 0 ? (r.HasRenderLog ? AnalysisVerdict.NotSupported : AnalysisVerdict.NeedsData)
            : issues > 0 ? AnalysisVerdict.Issues
            : AnalysisVerdict.Healthy;
        return new SessionAnalysis
        {
            Verdict = verdict,
            Findings = ordered,
            Counters = counters,
            IssueCount = issues,
            UserOpts = unplugs,
            Crashes = crashes,
            BenchmarkQuality = quality,
            DeviceFamily = r.DeviceFamily,
            DeviceModel = r.DeviceModel,
            Cpu = r.Cpu,
            Gpu = r.Gpu,
        };
    }

    /// <summary>Late and dropped warps after the warm-up; null without warp counts.</summary>
    static BenchmarkQuality? Steady(SessionReport r)
    {
        // Blocks arriving at or after 10 s count; a session shorter than the warm-up falls back to
        // all blocks.
        var steady = r.Blocks.Where(b => r.SecondsOf(b.ArrivedUtc) >= WarmupSeconds).ToList();
        if (steady.Count == 0) steady = r.Blocks.ToList();
        var drawn = steady.Sum(b => b.DrawTop ?? 0);
        // Without drawn frames the percentage would divide by zero, so the result is null.
        if (drawn <= 0) return null;
        // The runtime writes one block a second, so the blocks count the measured seconds (pauses left out).
        var minutes = steady.Count / 60.0;
        // For example, 120 steady blocks make 2 minutes. With LateTop summing to 30 of 6000 drawn
        // and 10 drops, that gives 0.5% late and 5 drops a minute.
        return new BenchmarkQuality(100.0 * steady.Sum(b => b.LateTop ?? 0) / drawn, steady.Sum(b => b.DropTotal) / minutes);
    }
}
