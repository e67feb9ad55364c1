using System.Diagnostics;
using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Link.Core.Runtime;

namespace Link.Core.Benchmark;

public enum SessionPhase { Preparing, StartingRuntime, LaunchingBenchmark, Launching, Attaching, Collecting, Running, Restarting, Finishing, Done }

/// <summary>One moment of a run, as the page shows it.</summary>
public sealed record SessionProgress(SessionPhase Phase, string Message, double Progress, TimeSpan Elapsed,
    TimeSpan? Remaining, int RenderLogBlocks, BenchmarkStatus? Status, double? LiveFps, IReadOnlyList<SessionEvent> Events);

/// <summary>
/// One diagnostic run against the brand's runtime: starts the plan's program (or attaches to it, or to whatever
/// XR program connects), follows the runtime's service log for the render-log blocks and events while it runs,
/// restarts the program or the runtime where the plan says so, and fills in <see cref="Record"/>.
/// The constructor is the preflight: it throws with a message for the user when the run cannot start.
/// </summary>
public sealed class DiagnosticSession
{
    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);
    static readonly TimeSpan RuntimeTimeout = TimeSpan.FromSeconds(30);
    static readonly object IdGate = new();
    static string? _lastId;

    readonly OpenXrRuntime _runtime;
    readonly TestPlan _plan;
    readonly TestApp? _program;
    readonly object _gate = new();
    readonly List<string> _lines = new();
    Process? _proc;

    // The client followed: by pid once known, else by app name; null while none is connected.
    readonly Dictionary<int, string> _clients = new();
    string? _app;
    int _pid;
    bool _connected, _appEnded, _appCrashed, _runtimeDown;

    public DiagnosticSession(IDeviceHost host, LinkSettings settings, OpenXrRuntime runtime, TestPlan plan)
    {
        (_runtime, _plan) = (runtime, plan);
        if (plan.RequiresBenchmarkProgram)
        {
            var loc = OfficialApps.Locate(OfficialApps.Benchmark, settings);
            if (!loc.Found) throw new InvalidOperationException(L.T("session.noBenchmark"));
            _program = new TestApp(OfficialApps.Benchmark.Id, OfficialApps.Benchmark.Name, loc.ExePath!, true, true, true);
        }
        else if (!string.IsNullOrEmpty(plan.ProgramId))
        {
            _program = TestApps.Available(settings).FirstOrDefault(a => a.Id == plan.ProgramId)
                       ?? throw new InvalidOperationException(L.F("session.noProgram", plan.ProgramName ?? plan.ProgramId));
            if (!_program.Exists) throw new InvalidOperationException(L.F("session.programMissing", _program.Name, _program.ExePath));
        }
        // The plan is this run's own copy; it names the program it resolved to, for the record.
        if (_program is not null) plan.ProgramName ??= _program.Name;
        Record = new SessionRecord(NewId(), plan, runtime.Version, runtime.ManifestPath);
    }

    public SessionRecord Record { get; }
    public event Action<SessionProgress>? ProgressChanged;

    /// <summary>The service-log lines captured during the run (the session's render.log).</summary>
    public IReadOnlyList<string> LogTail { get { lock (_gate) return _lines.ToArray(); } }

    /// <summary>One line on where the benchmark is.</summary>
    public static string DescribeStatus(BenchmarkStatus s) =>
        string.IsNullOrEmpty(s.Workload) || s.Workload == "-"
            ? L.T("session.bench.between")
            : L.F("session.bench.status", s.WorkloadIndex + 1, s.WorkloadCount, s.Workload,
                s.Load is { } l ? $"{l:0.#} {s.Unit}".TrimEnd() : "—", s.AppFps is { } f ? $"{f:0}" : "—");

    // yyyyMMdd-HHmmss of the local start, with -n where that folder (or an earlier run this second) exists.
    static string NewId()
    {
        lock (IdGate)
        {
            var stem = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var id = stem;
            for (int n = 2; id == _lastId || Directory.Exists(Path.Combine(LinkPaths.SessionsDir, id))
                            || File.Exists(Path.Combine(LinkPaths.SessionsDir, id + ".zip")); n++)
                id = $"{stem}-{n}";
            return _lastId = id;
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        Record.StartedUtc = started;
        DateTime? deadline = _plan.HasDuration && _plan.DurationMinutes > 0 ? started.AddMinutes(_plan.DurationMinutes) : null;
        var phase = SessionPhase.Preparing;
        var message = L.T("session.phase.preparing");
        BenchmarkStatus? status = null;
        string? benchDir = null;
        bool switchWasOn = MarkerSwitch.RenderLog.IsOn;
        ServiceLogTail? tail = null;

        void Report()
        {
            var now = DateTime.UtcNow;
            int blocks;
            double? fps;
            lock (_gate)
            {
                blocks = Record.RenderLog.Blocks.Count;
                fps = status?.AppFps ?? (blocks > 0 ? Record.RenderLog.Blocks[^1].AppFps : null);
            }
            double progress = deadline is { } d ? Math.Clamp((now - started) / (d - started), 0, 1)
                : status is { WorkloadCount: > 0 } s ? Math.Clamp((double)s.WorkloadIndex / s.WorkloadCount, 0, 1)
                : phase == SessionPhase.Done ? 1 : 0;
            try
            {
                ProgressChanged?.Invoke(new SessionProgress(phase, message, progress, now - started,
                    deadline is { } e ? (e > now ? e - now : TimeSpan.Zero) : null, blocks, status, fps, Record.Events));
            }
            catch (Exception ex) { HubLog.Write("diag", "progress handler failed: " + ex.Message); }
        }
        void Set(SessionPhase p, string m) { phase = p; message = m; Report(); }
        void Note(string code, string text, bool problem) =>
            Record.AddEvent(new SessionEvent("session", code, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), text, problem));

        async Task Launch()
        {
            _connected = _appEnded = _appCrashed = false;
            _app = Path.GetFileNameWithoutExtension(_program!.ExePath);
            // An instance already connected is attached to rather than started a second time.
            var running = _clients.FirstOrDefault(c => string.Equals(c.Value, _app, StringComparison.OrdinalIgnoreCase));
            if (running.Value is not null)
            {
                (_pid, _connected) = (running.Key, true);
                Record.SessionStarts++;
                Note("app.attach", L.F("session.event.attached", _program.Name), false);
                return;
            }
            Set(_program.IsBenchmark ? SessionPhase.LaunchingBenchmark : SessionPhase.Launching, L.F("session.phase.launching", _program.Name));
            var psi = new ProcessStartInfo(_program.ExePath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(_program.ExePath)! };
            if (_program.IsBenchmark)
            {
                benchDir = Directory.CreateTempSubdirectory("liquid-bench-").FullName;
                psi.ArgumentList.Add("--status"); psi.ArgumentList.Add(Path.Combine(benchDir, "status.json"));
                psi.ArgumentList.Add("--out"); psi.ArgumentList.Add(Path.Combine(benchDir, "benchmark.json"));
            }
            else if (_program.Id == OfficialApps.TestScene.Id) { psi.ArgumentList.Add("--load"); psi.ArgumentList.Add(_plan.MixedLevel.ToString()); }
            _proc = Process.Start(psi) ?? throw new InvalidOperationException(L.F("session.launchFailed", _program.Name));
            _pid = _proc.Id;
            Note("app.start", L.F("session.event.started", _program.Name), false);
            // Waits for the program to reach the runtime; a program that dies or never connects is a failed start.
            var until = DateTime.UtcNow + ConnectTimeout;
            while (true)
            {
                await Task.Delay(250, ct);
                Pump(tail!);
                if (_connected) break;
                if (_proc.HasExited || DateTime.UtcNow > until)
                {
                    var why = _proc.HasExited ? L.F("session.failure.exited", _program.Name, _proc.ExitCode) : L.F("session.failure.noConnect", _program.Name);
                    Record.SessionFailures.Add(why);
                    throw new InvalidOperationException(why);
                }
                Report();
            }
        }

        try
        {
            // The runtime writes render-log blocks only while the marker switch is on.
            MarkerSwitch.RenderLog.Set(true);
            Set(SessionPhase.StartingRuntime, L.T("session.phase.runtime"));
            await EnsureRuntime();

            // What is connected right now is read back from the log since the runtime's last start.
            tail = new ServiceLogTail(LinkPaths.ServiceLog);
            tail.SeekTo(Math.Max(0, LogLength() - 512 * 1024));
            foreach (var line in tail.ReadNewLines()) Track(line, backlog: true);

            if (_program is not null) await Launch();
            else
            {
                Set(SessionPhase.Attaching, L.T("session.phase.attaching"));
                if (_clients.Count > 0) Follow(_clients.Last().Key, _clients.Last().Value);
            }

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                Pump(tail);
                if (benchDir is not null) status = BenchmarkStatus.TryLoad(Path.Combine(benchDir, "status.json")) ?? status;

                bool exited = _proc is { HasExited: true };
                // A runtime that dies writes no stop line; its programs only lose their connection. So a
                // program lost while the runtime no longer answers is the runtime's crash, not the program's.
                if (!_runtimeDown && ((exited && _proc!.ExitCode != 0) || _appCrashed) && !RuntimeTools.Running())
                    _runtimeDown = true;
                if (_runtimeDown)
                {
                    Note("runtime.down", L.T("session.event.runtimeDown"), true);
                    if (!_plan.RestartRuntimeOnCrash) throw new InvalidOperationException(L.T("session.failure.runtimeDown"));
                    Set(SessionPhase.Restarting, L.T("session.phase.restartRuntime"));
                    _runtimeDown = false;
                    await EnsureRuntime();
                    Note("runtime.restart", L.T("session.event.runtimeRestarted"), false);
                    // Its XR instance died with the runtime, so the program is started afresh.
                    if (_proc is { HasExited: false }) { _proc.Kill(true); _proc.WaitForExit(2000); }
                    _proc = null;
                    _connected = false;
                    // The dead runtime's clients went with it; Launch must not attach to one of them.
                    _clients.Clear();
                    if (_program is not null) await Launch();
                    continue;
                }

                if (exited && _program!.IsBenchmark)
                {
                    // The benchmark ends itself: its envelope is the result, a crash or a missing one a failure.
                    Pump(tail);
                    var env = Path.Combine(benchDir!, "benchmark.json");
                    if (_proc!.ExitCode != 0)
                    {
                        var why = L.F("session.failure.crashed", _program.Name, _proc.ExitCode);
                        Note("app.crash", why, true);
                        throw new InvalidOperationException(why);
                    }
                    if (BenchmarkEnvelope.TryLoad(env) is null) throw new InvalidOperationException(L.T("session.failure.noResults"));
                    Record.Benchmarks.Add(File.ReadAllText(env));
                    break;
                }
                if ((exited && _proc!.ExitCode != 0) || _appCrashed)
                {
                    var name = _program?.Name ?? _app ?? "?";
                    var why = exited ? L.F("session.failure.crashed", name, _proc!.ExitCode) : L.F("session.event.crashed", name);
                    Note("app.crash", why, true);
                    if (!(_plan.RestartAppOnCrash && _program is not null)) throw new InvalidOperationException(why);
                    Set(SessionPhase.Restarting, L.F("session.phase.restartApp", name));
                    _proc = null;
                    await Launch();
                    Note("app.restart", L.F("session.event.restarted", name), false);
                    continue;
                }
                // A program closed on its own ends the run; there is nothing left to record.
                if (exited || (_proc is null && _appEnded))
                {
                    Note("app.end", L.F("session.event.closed", _program?.Name ?? _app ?? "?"), false);
                    break;
                }
                if (deadline is { } d && DateTime.UtcNow >= d) break;

                int blocks;
                lock (_gate) blocks = Record.RenderLog.Blocks.Count;
                if (!_connected) { phase = SessionPhase.Attaching; message = L.T("session.phase.attaching"); }
                else if (blocks == 0) { phase = SessionPhase.Collecting; message = L.T("session.phase.collecting"); }
                else { phase = SessionPhase.Running; message = status is { } s ? DescribeStatus(s) : L.F("session.phase.running", _program?.Name ?? _app ?? "?"); }
                Report();
                await Task.Delay(500, ct);
            }
            Record.Outcome = SessionOutcome.Completed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stopping a run with no set length is how it is meant to end.
            Record.Outcome = deadline is null && _plan.HasDuration ? SessionOutcome.Completed : SessionOutcome.Aborted;
        }
        catch (Exception ex)
        {
            Record.Outcome = SessionOutcome.Failed;
            Record.FailureMessage = ex.Message;
            HubLog.Write("diag", "run failed: " + ex.Message);
        }
        finally
        {
            phase = SessionPhase.Finishing;
            message = L.T("session.phase.finishing");
            if (_proc is { HasExited: false })
            {
                try { _proc.Kill(true); _proc.WaitForExit(2000); } catch (Exception) { }
            }
            if (!switchWasOn) MarkerSwitch.RenderLog.Set(false);
            if (tail is not null) { await Task.Delay(300, CancellationToken.None); Pump(tail); }
            if (benchDir is not null) try { Directory.Delete(benchDir, true); } catch (Exception) { }
            Record.EndedUtc = DateTime.UtcNow;
            Set(SessionPhase.Done, L.T("session.outcome." + Record.Outcome.ToString().ToLowerInvariant()));
        }
    }

    // EnsureAsync only logs what went wrong; whether the runtime answers afterwards is what counts.
    async Task EnsureRuntime()
    {
        await RuntimeConnection.Instance.EnsureAsync(_runtime.ManifestPath, RuntimeTimeout);
        if (!RuntimeTools.Running()) throw new InvalidOperationException(L.T("session.failure.noRuntime"));
    }

    static long LogLength()
    {
        try { return new FileInfo(LinkPaths.ServiceLog).Length; } catch (Exception) { return 0; }
    }

    // New lines go into the record (render log, runtime events) and move the followed client's state.
    void Pump(ServiceLogTail tail)
    {
        var lines = tail.ReadNewLines();
        if (lines.Count == 0) return;
        lock (_gate)
        {
            _lines.AddRange(lines);
            foreach (var line in lines)
            {
                int before = Record.RenderLog.Events.Count;
                Record.RenderLog.Add(line);
                for (int i = before; i < Record.RenderLog.Events.Count; i++) Record.AddEvent(Record.RenderLog.Events[i]);
                Track(line, backlog: false);
            }
        }
    }

    void Follow(int pid, string app)
    {
        (_pid, _app, _connected, _appEnded) = (pid, app, true, false);
        Record.SessionStarts++;
    }

    bool Ours(int pid, string? app) =>
        (_pid != 0 && pid == _pid) || (app is not null && string.Equals(app, _app, StringComparison.OrdinalIgnoreCase));

    // service start|stop, event client.connect|client.disconnect|app.crash (see the service log contract).
    void Track(string line, bool backlog)
    {
        var m = LogLines.Message(line);
        if (m.StartsWith("service start", StringComparison.Ordinal) || m == "service stop")
        {
            _clients.Clear();
            if (!backlog && _connected) { _runtimeDown = true; _connected = false; }
            return;
        }
        if (!m.StartsWith("event ", StringComparison.Ordinal)) return;
        var parts = m.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4) return;
        var p = LogLines.Pairs(parts[3], lastTakesRest: parts[1] == "client.disconnect");
        var app = p.GetValueOrDefault("app");
        int pid = int.TryParse(p.GetValueOrDefault("pid"), out var n) ? n : 0;
        switch (parts[1])
        {
            case "client.connect" when app is not null:
                _clients[pid] = app;
                if (backlog) break;
                if (!_connected && (_program is null ? _app is null || Ours(pid, app) : Ours(pid, app))) Follow(pid, app);
                break;
            case "client.disconnect" when app is not null:
                foreach (var k in _clients.Where(c => c.Value == app).Select(c => c.Key).ToList()) _clients.Remove(k);
                if (backlog || !_connected || !Ours(0, app)) break;
                _connected = false;
                _appEnded = true;
                var reason = p.GetValueOrDefault("reason") ?? "";
                if (reason.Contains("crash", StringComparison.OrdinalIgnoreCase) || reason.Contains("lost", StringComparison.OrdinalIgnoreCase))
                    _appCrashed = _proc is null;
                break;
            case "app.crash" when !backlog && _connected && Ours(0, app):
                _appCrashed = _proc is null;
                break;
        }
    }
}
