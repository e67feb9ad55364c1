using Link.Core;
using Link.Core.Bundle;
using Link.Core.Analysis;
using Link.Core.Benchmark;
using Link.Core.Checks;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Link.Core.Privacy;
using Link.Core.Reports;
using StreamJsonRpc;
using System.Text.Json.Nodes;

namespace Link.Backend.Services;

/// <summary>
/// The diagnostic session, checks, packing, the test programs and their location, under "diag.*",
/// "checks.*" and "testApps.*"/"programs.*".
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DiagService : IHubService, IDisposable
{
    private readonly HubState _state;
    private CancellationTokenSource? _checksCts;
    private CancellationTokenSource? _runCts;
    private Task? _runTask;

    public DiagService(HubState state) => _state = state;

    // ---------------------------------------------------------------- checks

    /// <summary>Shown before they are run.</summary>
    public sealed record CheckInfo(string Id, string Title, string FixLabel, bool ForEndUsers, string? SettingsSection);

    [JsonRpcMethod("checks.list")]
    public IReadOnlyList<CheckInfo> List() =>
        _state.Checks.Checks.Select(c => new CheckInfo(c.Id, c.Title, c.FixLabel, c.ForEndUsers, (c as ISettingsFix)?.SettingsSection)).ToList();

    /// <summary>The last full run. Reused by the overview's follow-up fixes and the pack.</summary>
    public sealed record CheckRun(IReadOnlyDictionary<string, DevicesService.CheckDto> Results, bool AllClear, int Fails, int Warns);

    [JsonRpcMethod("checks.runAll")]
    public async Task<CheckRun> RunAll(CancellationToken ct)
    {
        // a newer run replaces the one still going
        _checksCts?.Cancel();
        // Linked to the caller's token, so either the client cancelling or a newer runAll stops
        // this run.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _checksCts = cts;

        // a fresh probe each time, since what it shows is live state
        _state.CheckContext.InvalidateRuntime();
        // Each result is pushed as "checks.result" as soon as it is ready, so the page fills in
        // before the whole run returns.
        var results = await _state.Checks.RunAllAsync(_state.CheckContext,
            (check, result) => _state.Server.Notify("checks.result", DevicesService.Dto(check, result)),
            cts.Token);
        // The earlier run's source was cancelled, but its call may still finish; checking this
        // token makes a replaced run throw instead of overwriting LastCheckResults with older
        // results.
        cts.Token.ThrowIfCancellationRequested();
        _state.LastCheckResults = results;

        // the outcome of the self-test: which checks failed
        SelfCheckEnded(results.Where(kv => kv.Value.Status == CheckStatus.Fail).Select(kv => kv.Key), false);

        // First throws if a result key matches no listed check; the runner is assumed to key
        // results only by ids of its own checks.
        return new(results.ToDictionary(kv => kv.Key, kv => DevicesService.Dto(
                       _state.Checks.Checks.First(c => c.Id == kv.Key), kv.Value)),
                   CheckRunner.AllClear(results),
                   results.Values.Count(r => r.Status == CheckStatus.Fail),
                   results.Values.Count(r => r.Status == CheckStatus.Warn));
    }

    [JsonRpcMethod("checks.runSome")]
    public async Task<IReadOnlyList<DevicesService.CheckDto>> RunSome(string[] ids, CancellationToken ct)
    {
        // a failed probe is skipped, the caller keeps what it had
        var done = new List<DevicesService.CheckDto>();
        // Ids that match no check are skipped silently, and duplicate ids run their check once, so
        // the list can be shorter than ids.
        foreach (var c in _state.Checks.Checks.Where(c => ids.Contains(c.Id)))
        {
            // A probe that throws adds no entry, so the caller cannot tell a failed probe from an
            // unknown id; cancellation is swallowed the same way.
            try { done.Add(DevicesService.Dto(c, await c.RunAsync(_state.CheckContext, ct))); }
            catch { /* keep going */ }
        }
        return done;
    }

    /// <summary>Applies one. Null if the id belongs to no known check.</summary>
    [JsonRpcMethod("checks.fix")]
    public async Task<DevicesService.CheckDto?> Fix(string id, CancellationToken ct)
    {
        var check = _state.Checks.Checks.FirstOrDefault(c => c.Id == id);
        if (check is null) return null;
        // Unlike RunSome, a throwing fix is not caught here and reaches the caller as an error.
        var r = await check.FixAsync(_state.CheckContext, ct);

        // the outcome of the self-test: which checks failed
        SelfCheckEnded(r.Status == CheckStatus.Fail ? new[] { id } : Array.Empty<string>(), true);

        return DevicesService.Dto(check, r);
    }

    /// <summary>
    /// The outcome of the renderer self-check, for telemetry. It reports the checks
    /// that failed as ids only, and nothing else.
    /// </summary>
    internal static void SelfCheckEnded(IEnumerable<string> failed, bool fix) =>
        AnalyticsService.Current?.Event("diagnostics:self_check_end", new JsonObject
        {
            ["failed_checks"] = new JsonArray(failed.Select(id => (JsonNode)id).ToArray()),
            ["is_fix"] = fix,
        });

    // ------------------------------------------------------------ diag.run

    /// <summary>Shown on the plan step. The durations are the defaults, editable in the form.</summary>
    public sealed record PlanDto(string Kind, string Name, string Description, int DurationMinutes,
        int MixedLevel, bool HasDuration, bool CanRestartOnCrash, bool RequiresBenchmarkProgram);

    [JsonRpcMethod("diag.plans")]
    public IReadOnlyList<PlanDto> Plans() => TestPlan.Presets().Select(p => new PlanDto(
        p.Kind.ToString(), p.Name, p.Description, p.DurationMinutes, p.MixedLevel, p.HasDuration,
        p.CanRestartOnCrash, p.RequiresBenchmarkProgram)).ToList();

    /// <summary>The installed test applications, and the ones the user added.</summary>
    public sealed record AppDto(string Id, string Name, string ExePath, bool IsBenchmark, bool Official, bool Exists);

    [JsonRpcMethod("diag.apps")]
    public IReadOnlyList<AppDto> Apps() => TestApps.Available(_state.Settings)
        .Select(a => new AppDto(a.Id, a.Name, a.ExePath, a.IsBenchmark, a.Official, a.Exists)).ToList();

    /// <summary>What the user chose on the wizard, sent as data.</summary>
    public sealed record PlanInput(string Kind, string? ProgramId, string? ProgramName,
        int DurationMinutes, int MixedLevel, bool RestartAppOnCrash, bool RestartRuntimeOnCrash);

    /// <summary>
    /// Builds a plan off the preset, with what the wizard sent applied over it.
    /// The plan arrives as data and the class is only ever built here.
    /// </summary>
    private static TestPlan Build(PlanInput i)
    {
        // An unknown or missing kind falls back to Standard rather than failing, so the summary
        // and the run always get a plan.
        var kind = Enum.TryParse<TestPlanKind>(i.Kind, true, out var k) ? k : TestPlanKind.Standard;

        // always a copy of the preset, so a plan put in the form is never edited in place
        var plan = TestPlan.Presets().FirstOrDefault(p => p.Kind == kind)?.Clone() ?? TestPlan.Standard();

        if (!string.IsNullOrEmpty(i.ProgramId))
        {
            plan.ProgramId = i.ProgramId;
            // A program id with no name keeps the preset's name; a name without an id is ignored.
            plan.ProgramName = i.ProgramName ?? plan.ProgramName;
        }

        // Negative durations become 0; there is no upper limit.
        plan.DurationMinutes = Math.Max(0, i.DurationMinutes);
        // For example, 250 becomes 200 and -5 becomes 0.
        plan.MixedLevel = Math.Clamp(i.MixedLevel, 0, 200);
        // A restart wish is dropped for plans that cannot restart on crash, whatever the wizard
        // sent.
        plan.RestartAppOnCrash = plan.CanRestartOnCrash && i.RestartAppOnCrash;
        plan.RestartRuntimeOnCrash = plan.CanRestartOnCrash && i.RestartRuntimeOnCrash;
        return plan;
    }

    /// <summary>The explanation of a plan, for the summary under the wizard.</summary>
    [JsonRpcMethod("diag.planSummary")]
    public string PlanSummary(PlanInput plan) => Build(plan).Summary;

    /// <summary>One event, shaped for the log.</summary>
    public sealed record EventDto(long EpochMs, string Kind, string Code, string Message, bool IsProblem, string TimeText);

    /// <summary>What the run shows every moment of it. FPS is already split out of the
    /// workload text, so the page only has to switch the gauges on.</summary>
    public sealed record ProgressDto(string Phase, string Message, double Progress, double ElapsedSeconds,
        double? RemainingSeconds, int RenderLogBlocks, string? StatusText, string? Workload, double? Fps,
        IReadOnlyList<EventDto> Events, int ProblemCount, bool Indeterminate);

    /// <summary>Whether a run is going and the last progress. Either works on its own: Start returns
    /// once the session has been created, so waiting for it would leave the page blank while the run
    /// is already at the launch wait.</summary>
    public sealed record RunState(bool Running, bool StartFailed, string? StartError,
        string? PlanName, string? PlanKind, ProgressDto? Last);

    private ProgressDto? _last;
    private TestPlan? _plan;
    private bool _startFailed;
    private string? _startError;

    private static EventDto Ev(SessionEvent e) => new(e.EpochMs, e.Kind, e.Code, e.Message, e.IsProblem, e.TimeText);

    /// <summary>
    /// StatusText is only filled for Benchmark plans; Workload is null when missing, empty or "-".
    /// </summary>
    private ProgressDto ToDto(SessionProgress p) => new(
        p.Phase.ToString(),
        p.Message,
        p.Progress,
        p.Elapsed.TotalSeconds,
        p.Remaining?.TotalSeconds,
        p.RenderLogBlocks,
        p.Status is { } s && _plan?.Kind == TestPlanKind.Benchmark ? DiagnosticSession.DescribeStatus(s) : null,
        string.IsNullOrEmpty(p.Status?.Workload) || p.Status!.Workload == "-" ? null : p.Status.Workload,
        p.LiveFps is { } fps ? fps : null,
        p.Events.Select(Ev).ToList(),
        p.Events.Count(e => e.IsProblem),
        p.Phase is SessionPhase.LaunchingBenchmark or SessionPhase.Launching or SessionPhase.Attaching or SessionPhase.Collecting);

    /// <summary>Answers right away. Meant to be polled while the run is going.</summary>
    [JsonRpcMethod("diag.state")]
    public RunState State() => new(
        _runTask is { IsCompleted: false }, _startFailed, _startError,
        _plan?.Name, _plan?.Kind.ToString(), _last);

    /// <summary>
    /// Only accepted once the page has said yes, since it is the one writing a log of the session.
    /// </summary>
    [JsonRpcMethod("diag.start")]
    public RunState Start(PlanInput plan)
    {
        // A second start while one is going is not an error; it just reports the running one, with
        // no new plan.
        if (_runTask is { IsCompleted: false }) return State();

        // The previous run's state is cleared before BeginRun, so a failed start never shows the
        // last run's progress.
        _plan = Build(plan);
        _last = null;
        _startFailed = false;
        _startError = null;

        // Begin runs the preflight and creates the session, and Run is what does the work past that
        // point. Older clients wait for the call to return before they show the progress page, so this
        // is still what tells them a run could not start.
        DiagnosticSession session;
        try { session = _state.BeginRun(_plan); }
        catch (Exception ex)
        {
            // The failure is both returned and notified, so clients that poll and clients that
            // wait for the call both see it.
            _startFailed = true;
            _startError = ex.Message;
            _state.Server.Notify("diag.startFailed", new { message = ex.Message });
            return State();
        }

        // Not linked to any request token; the run outlives this call and stops only through Stop
        // or Dispose.
        var cts = new CancellationTokenSource();
        _runCts = cts;

        // Raised from the run's thread; _last is what State returns to a poller that missed the
        // notifications.
        session.ProgressChanged += p =>
        {
            var dto = ToDto(p);
            _last = dto;
            _state.Server.Notify("diag.progress", dto);
        };

        // Start returns once the session exists; errors from the run are only logged, and
        // "diag.finished" is sent in every case, carrying the record or null.
        _runTask = Task.Run(async () =>
        {
            try { await session.RunAsync(cts.Token); }
            catch (Exception ex) { HubLog.Write("diag", $"run failed: {ex}"); }
            finally { _state.Server.Notify("diag.finished", Record()); }
        });
        return State();
    }

    /// <summary>Stops the run.</summary>
    [JsonRpcMethod("diag.stop")]
    public void Stop() => _runCts?.Cancel();

    // ------------------------------------------------------------ diag.pack

    /// <summary>What the result page needs about the run that just ended.</summary>
    public sealed record RecordDto(string SessionId, string Outcome, int ProblemCount, int RenderLogBlocks,
        DateTime StartedUtc, DateTime? EndedUtc, string? FailureMessage, string PlanName, double? DurationSeconds);

    [JsonRpcMethod("diag.record")]
    public RecordDto? Record() =>
        _state.LastRecord is not { } r ? null : new RecordDto(
            r.SessionId, r.Outcome.ToString(), r.ProblemCount, r.RenderLog.Blocks.Count,
            r.StartedUtc, r.EndedUtc, r.FailureMessage, r.Plan.Name,
            r.EndedUtc is { } end ? (end - r.StartedUtc).TotalSeconds : null);

    /// <summary>What the result page's privacy step shows the user before the bundle is sent.</summary>
    public sealed record AnalysisDto(string Verdict, string Headline, int IssueCount);
    public sealed record BundleDto(string Directory, string ZipPath, long ZipBytes, AnalysisDto? Analysis);

    private static BundleDto? Dto(BundleResult? b) => b is null ? null : new BundleDto(
        b.Directory, b.ZipPath, b.ZipBytes,
        b.Analysis is null ? null : new AnalysisDto(b.Analysis.Verdict.ToString(), b.Analysis.Headline, b.Analysis.IssueCount));

    [JsonRpcMethod("diag.lastBundle")]
    public BundleDto? LastBundle() => Dto(_state.LastBundle);

    /// <summary>
    /// Packs the last run with the user's note and his answers on what went wrong; null where he
    /// gave none. Refused until the user has accepted the consent.
    /// </summary>
    [JsonRpcMethod("diag.pack")]
    public async Task<BundleDto?> Pack(string? note, bool? latency, bool? frameDrops, bool? jitter, CancellationToken ct)
    {
        if (!Consent.IsAccepted(_state.Settings))
            throw new InvalidOperationException(L.T("send.consentRequired"));

        var feedback = new UserFeedback(latency, frameDrops, jitter);
        // Read before the background work, so the prune uses the value in force when the call came
        // in.
        var keep = _state.Settings.KeepSessions;
        // The pack runs on the thread pool; ct cancels only if it fires before the work starts,
        // not the pack itself.
        return Dto(await Task.Run(() =>
        {
            // A blank or whitespace-only note is passed as null, the same as no note.
            var r = _state.Pack(string.IsNullOrWhiteSpace(note) ? null : note, feedback);
            // Pruning old sessions comes after the pack so the new one counts toward KeepSessions;
            // a prune failure never loses the bundle.
            try { new SessionStore(LinkPaths.SessionsDir).Prune(keep); } catch { }
            return r;
        }, ct));
    }

    /// <summary>Re-analyzes an existing run folder, for opening one from the overview.</summary>
    [JsonRpcMethod("diag.reanalyze")]
    public AnalysisDto Reanalyze(string directory)
    {
        // The folder is taken as given from the caller; an analysis error goes back to it as an
        // error.
        var a = SessionAnalyzer.AnalyzeDirectory(directory, false);
        return new AnalysisDto(a.Verdict.ToString(), a.Headline, a.IssueCount);
    }

    // ---------------------------------------------------- testApps + programs

    /// <summary>One official program, where it stands, and whether the user put one in its place.</summary>
    public sealed record ProgramDto(string Id, string Name, bool IsDefault, bool Found,
        string? ExePath, string? Source, string? OverridePath, bool OverrideMissing, DateTime? Modified);

    /// <summary>Where each official app comes from, and what a user program is running.</summary>
    public sealed record TestAppRowDto(string Id, string Name, string ExePath, bool Exists);
    public sealed record TestAppsDto(IReadOnlyList<ProgramDto> Programs, IReadOnlyList<TestAppRowDto> UserApps,
        string? Notice, string? AppsNotice);

    private TestAppsDto TestAppsState(string? notice = null, string? appsNotice = null)
    {
        var s = _state.Settings;
        var programs = OfficialApps.All().Select(app =>
        {
            var loc = OfficialApps.Locate(app, s);
            // IsDefault is filled from IsBenchmark.
            return new ProgramDto(app.Id, app.Name, app.IsBenchmark, loc.Found,
                loc.ExePath, loc.Source?.ToString(), loc.OverridePath, loc.OverrideMissing, loc.Modified);
        }).ToList();

        var user = s.TestApps.Select(u =>
        {
            var a = TestApps.FromUser(u);
            return new TestAppRowDto(a.Id, a.Name, a.ExePath, a.Exists);
        }).ToList();
        return new TestAppsDto(programs, user, notice, appsNotice);
    }

    [JsonRpcMethod("testApps.get")]
    public TestAppsDto TestAppsGet() => TestAppsState();

    private void Changed() => _state.Server.Notify("testApps.changed", new { });

    [JsonRpcMethod("programs.set")]
    public TestAppsDto ProgramSet(string id, string path)
    {
        // Benchmark, the only official app held to what it is after
        if (id == OfficialApps.Benchmark.Id && !TestApps.IsBenchmarkExe(path))
            return TestAppsState(notice: L.F("check.benchmark.notBenchmark", Path.GetFileName(path)));

        // An id outside Known shows under the id itself in the notice, but is still stored as an
        // override.
        var name = OfficialApps.Known.FirstOrDefault(k => k.Id == id)?.Name ?? id;
        OfficialApps.SetOverride(_state.Settings, id, path);

        // the same file may be added both as an official app and as an app of the user's, and one
        // of the two rows has to give. Official takes it.
        TestApps.DropDuplicatesOfOfficial(_state.Settings);

        _state.SaveSettings();
        Changed();
        return TestAppsState(notice: L.F("settings.programs.set", name));
    }

    [JsonRpcMethod("programs.reset")]
    public TestAppsDto ProgramReset(string id)
    {
        // null is the reset
        OfficialApps.SetOverride(_state.Settings, id, null);
        _state.SaveSettings();
        Changed();
        return TestAppsState();
    }

    [JsonRpcMethod("testApps.add")]
    public TestAppsDto TestAppAdd(string path)
    {
        // nothing here for a file that is already the official one. What the caller meant by it is
        // the official program, and that one has no add button the user could have pressed.
        if (TestApps.IsOfficialExe(_state.Settings, path))
            return TestAppsState(appsNotice: L.F("settings.apps.isOfficial", TestApps.NameFromExe(path)));

        // nor for a file that can be TAKEN FOR one of them, which is a different check. Letting it
        // through as someone's own program would leave the same file held twice, in both rows at once.
        var claim = OfficialApps.Match(path);
        // The file goes in as the official override instead, and the answer carries both the set
        // notice and one telling why it did not land among the user's apps.
        if (claim is not null)
            return ProgramSet(claim.Id, path) with
            {
                AppsNotice = L.F("settings.apps.usedAsOfficial", claim.Name),
            };

        var app = TestApps.Add(_state.Settings, path);
        _state.SaveSettings();
        Changed();
        return TestAppsState(appsNotice: L.F("settings.apps.added", app.Name));
    }

    [JsonRpcMethod("testApps.remove")]
    public TestAppsDto TestAppRemove(string id)
    {
        // Settings are only saved when something was removed, but the change is announced either
        // way.
        if (TestApps.Remove(_state.Settings, id)) _state.SaveSettings();
        Changed();
        return TestAppsState();
    }

    public void Start() { }

    /// <summary>
    /// Only cancels; the run task is not awaited, so it may still notify after disposal.
    /// </summary>
    public void Dispose() => _runCts?.Cancel();
}
