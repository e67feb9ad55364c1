/*
 * Serves the Recordings tab over JSON-RPC. It lists sessions from a SessionStore rooted at the
 * hub's sessions folder, and loads one session's report and analysis, turning both into localized
 * DTOs for the frontend. Reports and analyses are cached per directory in two dictionaries behind
 * one lock. Every cached read first calls CheckLanguage, which empties both dictionaries once the
 * UI language or the pack count has moved. records.load loads the report before asking for the
 * analysis, so a stored analysis.json can be reused; BuildDetail then folds everything into one
 * DetailDto.
 */
using System.Runtime.Versioning;
using StreamJsonRpc;
using Link.Core;
using Link.Core.Analysis;
using Link.Core.Bundle;
using Link.Core.Monitoring;
using Link.Core.Localization;
using Link.Core.Reports;

namespace Link.Backend.Services;

/// <summary>
/// Exploring sessions on the Recordings tab: the content root's archive plus the
/// comparison set (up to 3).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class RecordsService
{
    private HubState _state;
    private readonly SessionStore _store;
    /// <summary>
    /// Keyed by session directory, ignoring case, so differently cased spellings of one Windows
    /// path share a single entry.
    /// </summary>
    private readonly Dictionary<string, SessionReport> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SessionAnalysis> _analyses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Taken at construction, so the first CheckLanguage clears nothing unless the language has
    /// changed since this object was built.
    /// </summary>
    private string _cacheLanguage = L.Language;
    /// <summary>The packs counted when the caches were last emptied: a pack rewrites its session folder
    /// (BundleBuilder), so a later one empties both.</summary>
    private int _cachePacks = BundleBuilder.Packs;
    /// <summary>
    /// Guards both dictionaries and both stamps. It is held only around lookups and stores, never
    /// while loading or analysing, so two callers missing the same directory can both do the work
    /// and the later store wins.
    /// </summary>
    private readonly object _gate = new();

    public const int MaxOverlay = 3;

    public RecordsService(HubState state)
    {
        _state = state;
        // The store keeps the root read here, while CanDeleteHere reads _state.SessionsRoot afresh
        // on each call.
        _store = new SessionStore(_state.SessionsRoot);
    }

    /// Whatever we present follows the current language and the folders as packed last. The cache
    /// is reset wholesale on change — it's small and can't distinguish which keys were in each report.
    private void CheckLanguage()
    {
        lock (_gate)
        {
            // Both stamps must match to keep the caches; a change in either one falls through to
            // the reset.
            if (_cacheLanguage == L.Language && _cachePacks == BundleBuilder.Packs)
            {
                return;
            }
            // The stamps are updated under the same lock as the clears, so no caller sees new
            // stamps next to stale entries.
            _cacheLanguage = L.Language;
            _cachePacks = BundleBuilder.Packs;
            _cache.Clear();
            _analyses.Clear();
        }
    }

    public sealed record EntryDto(
        string Directory,
        string Id,
        DateTime? StartedUtc,
        string Date,
        string Title,
        string Plan,
        string Outcome,
        string OutcomeLabel,
        string? Glasses,
        double AppFpsAvg,
        int Problems,
        double RenderLogSeconds,
        bool Imported,
        string? ZipPath);

    /// <summary>
    /// Deletion is offered only when the browsed root is the app's own sessions folder. Both paths
    /// go through GetFullPath, lose trailing backslashes and are compared ignoring case, so
    /// "C:\Sessions\" and "c:\sessions" count as equal.
    /// </summary>
    private bool CanDeleteHere =>
        string.Equals(
            Path.GetFullPath(_state.SessionsRoot).TrimEnd('\\'),
            Path.GetFullPath(LinkPaths.SessionsDir).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Date falls back to the Id when there is no local start time. Title adds " · model" only when
    /// a glasses model is set, giving "Plan A · Model" or just "Plan A".
    /// </summary>
    private static EntryDto Entry(SessionListEntry e) => new(
        Directory: e.Directory,
        Id: e.Id,
        StartedUtc: e.StartedUtc,
        Date: e.StartedLocal?.ToString("MM-dd HH:mm") ?? e.Id,
        Title: e.PlanName + (string.IsNullOrEmpty(e.GlassesModel) ? "" : " · " + e.GlassesModel),
        Plan: e.PlanName,
        Outcome: e.Outcome,
        OutcomeLabel: OutcomeText(e.Outcome),
        Glasses: e.GlassesModel,
        AppFpsAvg: e.AppFpsAvg,
        Problems: e.Problems,
        RenderLogSeconds: e.RenderLogSeconds,
        Imported: e.Imported,
        ZipPath: e.ZipPath);

    public sealed record ListDto(IReadOnlyList<EntryDto> Sessions, bool CanDelete, string Root);

    [JsonRpcMethod("records.list")]
    public ListDto List() {
        CheckLanguage();
        // The list itself is not cached; the CheckLanguage call only lets a language or pack
        // change empty the caches early.
        return new ListDto(_store.List().Select(Entry).ToList(), CanDeleteHere, _store.Root);
    }

    /// <summary>
    /// Any other outcome string, including an empty one, gets the unknown label.
    /// </summary>
    public static string OutcomeText(string outcome) => outcome switch
    {
        "completed" => L.T("reports.outcome.completed"),
        "aborted" => L.T("reports.outcome.aborted"),
        "failed" => L.T("reports.outcome.failed"),
        _ => L.T("reports.outcome.unknown")
    };

    /// <summary>
    /// Info findings get the "i" icon and every other severity gets "!"; a null Detail or Hint
    /// becomes an empty string.
    /// </summary>
    private static FindingDto Dto(Finding f) =>
        new(f.Code, f.Severity.ToString(), f.Severity == FindingSeverity.Info ? "i" : "!",
            SeverityText(f.Severity), f.Title, f.Detail ?? "", f.Hint ?? "", f.Times);

    // The English-only strings that used to reach the report view: the headline
    // ("Needs attention · 10 issues"), the recommendations and the evidence lines,
    // which embed the analyzer's own sentences.
    public static string VerdictText(AnalysisVerdict v) => v switch
    {
        AnalysisVerdict.Healthy => L.T("analysis.verdict.healthy"),
        AnalysisVerdict.Issues => L.T("analysis.verdict.issues"),
        AnalysisVerdict.Failed => L.T("analysis.verdict.failed"),
        _ => L.T("analysis.verdict.noData"),
    };

    /// <summary>
    /// Every severity except Critical and Warning, Info included, maps to the info label.
    /// </summary>
    public static string SeverityText(FindingSeverity s) => s switch
    {
        FindingSeverity.Critical => L.T("analysis.severity.critical"),
        FindingSeverity.Warning => L.T("analysis.severity.warning"),
        _ => L.T("analysis.severity.info"),
    };

    private static AnalysisDto Dto(SessionAnalysis a)
    {
        // Issues are all the non-Info findings and notes are the Info ones, each keeping the
        // analyzer's order.
        var issues = a.Findings.Where(f => f.Severity != FindingSeverity.Info)
            .Select(Dto).ToList();
        var notes = a.Findings.Where(f => f.Severity == FindingSeverity.Info)
            .Select(Dto).ToList();
        // With no issues the analyzer's own headline is kept. One issue uses the singular key with
        // 1, and four issues use the plural key with 4.
        string headline = issues.Count switch
        {
            0 => a.Headline,
            1 => L.F("analysis.headline.countOne", 1),
            var n => L.F("analysis.headline.countMany", n),
        };

        return new AnalysisDto(
            Verdict: a.Verdict.ToString(),
            VerdictLabel: VerdictText(a.Verdict),
            Headline: a.Headline,
            Sentence: headline,
            Issues: issues,
            Notes: notes,
            Counters: a.Counters,
            IssueCount: a.IssueCount,
            ProblemEvents: a.Counters.TryGetValue("problemEvents", out var ev) ? (int)ev : null);
    }

    private SessionAnalysis AnalysisFor(string directory, bool imported, SessionReport? report = null)
    {
        CheckLanguage();
        lock (_gate)
        {
            // A hit is returned whatever the imported flag or report argument, until CheckLanguage
            // clears the entry.
            if (_analyses.TryGetValue(directory, out var cached))
            {
                return cached;
            }
        }
        // Without a report the directory is analysed directly. With a report, a stored
        // analysis.json of CurrentVersion is tried first, and the report is analysed only when
        // TryRead yields null.
        var analysis = report is null
            ? SessionAnalyzer.AnalyzeDirectory(directory, imported: imported)
            : SessionAnalysis.TryRead(directory, SessionAnalysis.CurrentVersion) ?? SessionAnalyzer.Analyze(report);
        // The analysis ran outside the lock; only the store is serialised.
        lock (_gate)
        {
            // Replacing an entry means a reanalysis from the frontend picks up
            // the new reading; a second report doesn't throw.
            _analyses[directory] = analysis;
        }
        return analysis;
    }

    public sealed record AnalysisDto(
        string Verdict,
        string VerdictLabel,
        string Headline,
        string Sentence,
        IReadOnlyList<FindingDto> Issues,
        IReadOnlyList<FindingDto> Notes,
        IReadOnlyDictionary<string, double> Counters,
        int IssueCount,
        int? ProblemEvents);

    /// <summary>analysis.json for a session — reanalysed when the reader's version
    /// has moved on. The Task.Run is honest: reanalysing a large log is seconds.</summary>
    [JsonRpcMethod("records.analyze")]
    public Task<AnalysisDto> Analyze(string directory, bool imported) =>
        Task.Run(() => Dto(AnalysisFor(directory, imported, null)));

    /// <summary>Loaded, parsed and laid out. Cached per directory until a pack rewrites
    /// a session folder (see CheckLanguage).</summary>
    private SessionReport Load(string directory, bool imported)
    {
        // Same look-up, compute outside the lock, store pattern as AnalysisFor.
        CheckLanguage();
        lock (_gate)
        {
            if (_cache.TryGetValue(directory, out var cached))
            {
                return cached;
            }
        }
        // If loading throws, the exception reaches the caller and nothing is cached.
        var report = SessionReport.Load(directory, imported);
        lock (_gate)
        {
            _cache[directory] = report;
        }
        return report;
    }

    [JsonRpcMethod("records.load")]
    public Task<DetailDto> LoadDetail(string directory, bool imported) => Task.Run(() =>
    {
        // The report is loaded first so AnalysisFor can prefer the stored analysis. An analysis
        // already cached by records.analyze is still reused as it is.
        var report = Load(directory, imported);
        var analysis = AnalysisFor(directory, imported, report);
        return BuildDetail(report, analysis);
    });

    private DetailDto BuildDetail(SessionReport report, SessionAnalysis analysis)
    {
        // A null answer reads as not worn, true as yes, false as no.
        string Answer(bool? yes) => L.T(yes is null ? "reports.detail.feedbackNotWorn" : yes.Value ? "reports.detail.feedbackYes" : "reports.detail.feedbackNo");
        // Program only for fixed switching: with auto-rotation the program is picked
        // by the rotor.
        var planLine = report.PlanName
            + (!string.IsNullOrEmpty(report.PlanProgramName) && report.PlanSwitchMode != "auto"
                ? " · " + report.PlanProgramName : "")
            + (report.PlanMixedLevel is not null ? $" · mixed {report.PlanMixedLevel}" : "")
            + (report.PlanSwitchMode switch
            {
                "auto" => " · " + L.F("reports.detail.autoSwitch", report.PlanSwitchIntervalSeconds ?? 0, report.PlanSwitches ?? 0),
                "manual" => " · " + L.T("reports.detail.manualSwitch"),
                _ => "",
            })
            + (report.PlanDurationMinutes is > 0
                ? " · " + L.F("reports.detail.minutes", report.PlanDurationMinutes)
                : "")
            + RestartText(report);

        // Missing parts become null or empty and are filtered out before the join, so no doubled
        // separators appear; duration plus glasses alone gives "duration …  ·  Model mode 60 Hz".
        var subtitle = string.Join("  ·  ", new[]
        {
            report.Duration is { } d ? L.F("reports.detail.duration", Clock(d.TotalSeconds)) : null,
            report.GlassesModel is { } g
                ? g + (report.GlassesDisplayMode is null ? "" : $" {report.GlassesDisplayMode} {report.GlassesDisplayHz} Hz")
                : null,
            report.GlassesFirmware is { } fw ? L.F("reports.detail.firmware", fw) : null,
            report.RuntimeVersion is { } rt ? "runtime " + rt : null,
            report.Kpis.RenderLogSeconds > 0 ? L.F("reports.detail.diagSeconds", report.Kpis.RenderLogSeconds) : null,
            ShortCpu(report.Cpu),
            ShortGpu(report.Gpu),
        }.Where(s => !string.IsNullOrEmpty(s)));

        // Empty when a render log exists. Otherwise benchmark-only plans get their own text, then
        // sessions with failures and zero starts get the failed text, and everything else gets the
        // generic text.
        var noLog = report.HasRenderLog ? ""
            : report.PlanKind == "benchmark-only" ? L.T("reports.detail.noRenderLogImported")
            : report.SessionFailures.Count > 0 && report.SessionStarts == 0
                ? L.T("reports.detail.noRenderLogSessionFailed")
                : L.T("reports.detail.noRenderLog");

        // The benchmark tab's header and charts come back through the two out parameters.
        BuildBenchmarks(report, out var benchmarkTitle, out var benchmarks);

        // Each row holds a "+mm:ss"-style offset from the session start, the local wall-clock
        // time, the message, the problem flag and the raw offset in seconds for placement on the
        // timeline.
        var events = report.Events.Select(e => new EventRowDto(
            "+" + Clock(report.SecondsOf(e.EpochMs)),
            DateTimeOffset.FromUnixTimeMilliseconds(e.EpochMs).ToLocalTime().ToString("HH:mm:ss"),
            e.Message,
            e.IsProblem,
            report.SecondsOf(e.EpochMs))).ToList();

        // The tab header counts problem events: plain for 0, the singular key for 1, the plural
        // key for 2 or more.
        var nIssues = report.Events.Count(e => e.IsProblem);
        var eventsTitle = nIssues switch
        {
            0 => L.T("reports.tab.events"),
            1 => L.F("reports.tab.eventsIssue", nIssues),
            _ => L.F("reports.tab.eventsIssues", nIssues)
        };

        // Groups without rows are dropped; the Runtime heading is not localized.
        var facts = new[]
            {
                new FactGroupDto(L.T("reports.facts.checks"), report.CheckFacts.ToList()),
                new FactGroupDto(L.T("reports.facts.computer"), report.DeviceFacts.ToList()),
                new FactGroupDto("Runtime", report.RuntimeFacts.ToList()),
            }
            .Where(g => g.Rows.Count > 0).ToList();

        // From 1 MiB up, sizes show in MB with one decimal, so 3,145,728 bytes reads "3.0 MB".
        // Below that, whole KB come from integer division with a floor of 1, so 500 and 2,047
        // bytes both read "1 KB".
        var files = report.Files.Select(f => new FileDto(
            f.RelativePath,
            f.FullPath,
            f.Bytes >= 1024 * 1024 ? $"{f.Bytes / 1024.0 / 1024.0:0.0} MB" : $"{Math.Max(1, f.Bytes / 1024)} KB",
            s_openable.Contains(Path.GetExtension(f.FullPath)))).ToList();

        // FailureText is filled only for failed sessions. FeedbackHasYes is true when any of
        // latency, frame drops or jitter was answered yes.
        return new DetailDto(
            Directory: report.Directory,
            ZipPath: report.ZipPath,
            Imported: report.Imported,
            Title: report.StartedLocal?.ToString("yyyy-MM-dd HH:mm:ss") ?? report.Id,
            Outcome: report.Outcome,
            OutcomeText: OutcomeText(report.Outcome),
            MetaLine: subtitle,
            FailureText: report.Outcome == "failed" ? report.FailureMessage ?? "" : "",
            NoteText: report.Note is null ? "" : L.F("reports.detail.note", report.Note),
            FeedbackText: report.Feedback is { } f ? L.F("reports.detail.feedback", Answer(f.Latency), Answer(f.FrameDrops), Answer(f.Jitter)) : "",
            FeedbackHasYes: report.Feedback is { } fb && (fb.Latency == true || fb.FrameDrops == true || fb.Jitter == true),
            PlanText: planLine,
            Analysis: Dto(analysis),
            Kpis: BuildKpis(report),
            TimelineCharts: BuildTimeline(report),
            HasRenderLog: report.HasRenderLog,
            // A report that ends at zero draws no axis and no sessions underneath.
            EndSeconds: Math.Max(1, report.EndSeconds),
            NoRenderLogText: noLog,
            BenchmarkHeader: benchmarkTitle,
            BenchmarkCharts: benchmarks,
            Events: events,
            EventsTabHeader: eventsTitle,
            FactGroups: facts,
            Files: files);
    }

    /// <summary>
    /// Gives "" when neither restart is planned, otherwise " · " plus the restart text with the
    /// chosen items joined by " / ". It is appended last to the plan line.
    /// </summary>
    private static string RestartText(SessionReport r)
    {
        var restart = new List<string>();
        if (r.PlanRestartApp) restart.Add(L.T("reports.detail.restartApp"));
        if (r.PlanRestartRuntime) restart.Add(L.T("reports.detail.restartRuntime"));
        return restart.Count > 0 ? " · " + L.F("reports.detail.restartOn", string.Join(" / ", restart)) : "";
    }

    /// <summary>What goes up top. Honest options from the render log on one hand — when
    /// there isn't one, or this machine can't measure, it says so and stops there — and the
    /// benchmark's own verdict (a baseline) on the other. App FPS and present warps side by
    /// side, each against its own budget: they're different clocks and mustn't be compared.</summary>
    private static IReadOnlyList<KpiDto> BuildKpis(SessionReport r)
    {
        SessionKpis k = r.Kpis;
        var items = new List<KpiDto>();
        // Render-log tiles appear only when the log covers some seconds; without a log, only the
        // baseline and problems tiles can appear.
        if (k.RenderLogSeconds > 0)
        {
            items.Add(new KpiDto(
                L.T("reports.kpi.appFpsAvg"), Num(k.AppFpsAvg, "0"), "fps",
                k.AppFpsLow5 is null ? "" : L.F("reports.kpi.appFpsLow5", $"{k.AppFpsLow5:0}"), false,
                L.T("reports.kpi.appFpsAvgTip")));
            // The validator's pass criterion for the owner pipeline is on-time >= 95%.
            if (k.WarpOnTimePct is not null)
            {
                // The tile is flagged when on-time is under 95, so 94.2 is flagged and 95.0 is
                // not.
                items.Add(new KpiDto(L.T("reports.kpi.warpOnTime"), Num(k.WarpOnTimePct, "0.0"), "%",
                    L.T("reports.kpi.warpOnTimeNote"), k.WarpOnTimePct! < 95));
            }
            // A null total shows as 0. The tile is flagged above 5 drops per minute, and a null
            // rate compares false, so it is not flagged.
            items.Add(new KpiDto(L.T("reports.kpi.drops"), k.DropTotal.GetValueOrDefault() + "", L.T("reports.unit.frames"),
                k.DropsPerMinute is null ? "" : L.F("reports.kpi.perMinute", $"{k.DropsPerMinute:0.#}"),
                k.DropsPerMinute > 5));
            // The per-minute note is empty when the app-late rate is unknown.
            items.Add(new KpiDto(
                L.T("reports.metric.appLate"), k.AppLateTotal.GetValueOrDefault() + "", L.T("reports.unit.frames"),
                k.AppLatePerMinute is null ? "" : L.F("reports.kpi.perMinute", $"{k.AppLatePerMinute:0.#}")));
            // The motion-to-photon tile is added only when an average is known.
            if (k.M2pAvgMs is not null)
            {
                items.Add(new KpiDto(L.T("reports.kpi.m2p"), Num(k.M2pAvgMs, "0.0"), "ms",
                    L.T("reports.kpi.m2pNote")));
            }
        }
        // Baseline from the benchmark: MinFps of the last validator blocks — the floor of the run,
        // not the peak.
        var baseline = r.Benchmarks.LastOrDefault()?.BaselineAppFps;
        // The tile is skipped when there are no benchmarks, when the last one has no baseline, or
        // when the baseline is zero or negative.
        if (baseline is double baseFps && baseFps > 0)
        {
            items.Add(new KpiDto(L.T("reports.kpi.baseline"), baseFps.ToString("0"), "fps",
                L.T("reports.kpi.baselineNote"), false,
                L.T("reports.kpi.baselineTip")));
        }
        // The problems tile is always added last and flagged whenever the count is above zero.
        items.Add(new KpiDto(L.T("reports.metric.problems"), k.ProblemEvents + "", L.T("reports.unit.events"),
            k.ProblemEvents > 0 ? L.T("reports.kpi.problemsNote") : L.T("reports.kpi.noProblems"),
            k.ProblemEvents > 0));
        return items;
    }
}
