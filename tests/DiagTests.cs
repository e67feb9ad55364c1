using System.Text.Json;
using Link.Backend.Services;
using Link.Core.Analysis;
using Link.Core.Runtime;
using Xunit;

namespace Link.Tests;

/// <summary>Diagnostic runs, bundles and the test-program lists, through the program's own hub over the runtime
/// stand-in (stubs/runtime.py) and the test-program stand-in (stubs/testapp.py).</summary>
public sealed class DiagTests : IDisposable
{
    public void Dispose()
    {
        StopRuntime();
        foreach (var v in new[] { "XR_RUNTIME_JSON", "TESTAPP_CRASH_AFTER", "TESTAPP_RUNG_SECONDS", "TESTAPP_LOAD" })
            Environment.SetEnvironmentVariable(v, null);
    }

    /// <summary>Stops the runtime the test's hub started (in this test run's own temp folder, see PrivateTemp),
    /// so the next test's hub starts one on its own data root.</summary>
    static void StopRuntime() => RuntimeTools.Ask(new System.Text.Json.Nodes.JsonObject { ["cmd"] = "stop" }, 500);

    static string Sessions(TestHub hub) => Path.Combine(hub.DataRoot, "DORVIVIA", "Liquid", "Sessions");

    /// <summary>A hub with the brand runtime installed; its manifest names the runtime stand-in as its service.</summary>
    static async Task<TestHub> Hub(bool runtime = true)
    {
        var hub = await TestHub.StartAsync();
        if (runtime)
        {
            var manifest = Path.Combine(hub.DataRoot, "runtime.json");
            File.WriteAllText(manifest, JsonSerializer.Serialize(new
            {
                file_format_version = "1.0.0",
                runtime = new { name = "DORVIVIA Runtime", library_path = "dorvivia_runtime.so", version = "1.2.3",
                    service_path = Path.Combine(TestHub.StubsDir, "runtime.py") },
            }));
            Environment.SetEnvironmentVariable("XR_RUNTIME_JSON", manifest);
        }
        return hub;
    }

    /// <summary>A copy of the test program under a name of its own (the runtime knows it by that name).</summary>
    static string App(TestHub hub, string name)
    {
        var dir = Directory.CreateDirectory(Path.Combine(hub.DataRoot, "apps")).FullName;
        var path = Path.Combine(dir, name + ".py");
        File.Copy(Path.Combine(TestHub.StubsDir, "testapp.py"), path, true);
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        return path;
    }

    static async Task<string> AddApp(TestHub hub, string name)
    {
        var r = await hub.CallAsync<DiagService.TestAppsDto>("testApps.add", App(hub, name));
        return r.UserApps.Single(a => a.Name == name).Id;
    }

    static DiagService.PlanInput Plan(string kind, string? programId = null, int minutes = 0, int mixed = 100,
        bool restartApp = false, bool restartRuntime = false) => new(kind, programId, null, minutes, mixed, restartApp, restartRuntime);

    static async Task<DiagService.RecordDto> Finished(TestHub hub, int timeoutMs = 30000) =>
        (await hub.WaitNotificationAsync("diag.finished", timeoutMs)).Deserialize<DiagService.RecordDto>(Link.Backend.HubServer.JsonOptions)!;

    static async Task<DiagService.ProgressDto> ProgressUntil(TestHub hub, Func<DiagService.ProgressDto, bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(30); ;)
        {
            var p = (await hub.WaitNotificationAsync("diag.progress")).Deserialize<DiagService.ProgressDto>(Link.Backend.HubServer.JsonOptions)!;
            if (done(p)) return p;
            Assert.True(DateTime.UtcNow < until, "no progress like that: " + p.Message);
        }
    }

    [Fact]
    public async Task Plans_ListBothPresets()
    {
        using var hub = await Hub(runtime: false);
        var plans = await hub.CallAsync<List<DiagService.PlanDto>>("diag.plans");
        Assert.Equal(new[] { "Standard", "Benchmark" }, plans.Select(p => p.Kind));
        Assert.True(plans[0].HasDuration && plans[0].CanRestartOnCrash && !plans[0].RequiresBenchmarkProgram);
        Assert.True(!plans[1].HasDuration && !plans[1].CanRestartOnCrash && plans[1].RequiresBenchmarkProgram);
    }

    // What the summary says follows the plan as the wizard left it; a benchmark never restarts, an
    // unknown kind is the standard plan.
    [Theory]
    [InlineData("standard", 5, true, false, "5 minutes", "crashes it is started again")]
    [InlineData("STANDARD", 0, false, true, "until you stop", "runtime stops it is restarted")]
    [InlineData("nonsense", 0, false, false, "until you stop", "A crash ends the run")]
    [InlineData("benchmark", 5, true, true, "ends by itself", "benchmark")]
    public async Task PlanSummary_TellsThePlan(string kind, int minutes, bool app, bool runtime, string part1, string part2)
    {
        using var hub = await Hub(runtime: false);
        await hub.CallAsync("i18n.setLanguage", "en");
        var s = await hub.CallAsync<string>("diag.planSummary", Plan(kind, minutes: minutes, restartApp: app, restartRuntime: runtime));
        Assert.Contains(part1, s);
        Assert.Contains(part2, s);
    }

    [Fact]
    public async Task TestApps_AddListRemove()
    {
        using var hub = await Hub(runtime: false);
        var id = await AddApp(hub, "MyScene");
        Assert.Contains(await hub.CallAsync<List<DiagService.AppDto>>("diag.apps"), a => a.Id == id && a.Exists && !a.Official);
        // adding the same file again keeps one row
        await hub.CallAsync("testApps.add", App(hub, "MyScene"));
        Assert.Single((await hub.CallAsync<DiagService.TestAppsDto>("testApps.get")).UserApps);
        Assert.Empty((await hub.CallAsync<DiagService.TestAppsDto>("testApps.remove", id)).UserApps);
        await hub.WaitNotificationAsync("testApps.changed");
    }

    // The benchmark slot takes only the benchmark; a file that can be taken for an official program goes
    // into its slot instead of the user's list, and reset gives the slot back.
    [Fact]
    public async Task Programs_SetResetAndOfficialClaims()
    {
        using var hub = await Hub(runtime: false);
        var refused = await hub.CallAsync<DiagService.TestAppsDto>("programs.set", "benchmark", App(hub, "Other"));
        Assert.NotNull(refused.Notice);
        Assert.False(refused.Programs.Single(p => p.Id == "benchmark").Found);

        var bench = App(hub, "LiquidBenchmark");
        var set = await hub.CallAsync<DiagService.TestAppsDto>("testApps.add", bench);
        Assert.Empty(set.UserApps);
        Assert.NotNull(set.AppsNotice);
        var row = set.Programs.Single(p => p.Id == "benchmark");
        Assert.True(row.Found && row.IsDefault);
        Assert.Equal("Override", row.Source);
        Assert.Equal(bench, row.ExePath);
        Assert.NotNull((await hub.CallAsync<DiagService.TestAppsDto>("testApps.add", bench)).AppsNotice);

        var reset = await hub.CallAsync<DiagService.TestAppsDto>("programs.reset", "benchmark");
        Assert.False(reset.Programs.Single(p => p.Id == "benchmark").Found);
    }

    [Fact]
    public async Task Start_WithoutRuntimeFailsToStart()
    {
        using var hub = await Hub(runtime: false);
        var s = await hub.CallAsync<DiagService.RunState>("diag.start", Plan("standard"));
        Assert.True(s.StartFailed && !s.Running);
        Assert.False(string.IsNullOrEmpty(s.StartError));
        await hub.WaitNotificationAsync("diag.startFailed");
        Assert.Null(await hub.CallAsync<DiagService.RecordDto?>("diag.record"));
    }

    [Fact]
    public async Task Run_StartFollowStopPackReanalyze()
    {
        using var hub = await Hub();
        var id = await AddApp(hub, "SceneA");
        Environment.SetEnvironmentVariable("TESTAPP_LOAD", "20000");   // about 18 frames a second
        var start = await hub.CallAsync<DiagService.RunState>("diag.start", Plan("standard", id));
        Assert.False(start.StartFailed, start.StartError);
        var p = await ProgressUntil(hub, p => p.RenderLogBlocks >= 1);
        Assert.Equal("Running", p.Phase);
        Assert.True((await hub.CallAsync<DiagService.RunState>("diag.state")).Running);
        await hub.CallAsync("diag.stop");
        var rec = await Finished(hub);
        Assert.Equal("Completed", rec.Outcome);
        Assert.True(rec.RenderLogBlocks >= 1);
        Assert.Equal(rec.SessionId, (await hub.CallAsync<DiagService.RecordDto>("diag.record")).SessionId);

        // no pack before the consent
        await Assert.ThrowsAsync<RpcError>(() => hub.CallAsync("diag.pack", "slow", true, null, false));
        await hub.CallAsync("consent.accept");
        var b = await hub.CallAsync<DiagService.BundleDto>("diag.pack", "slow", true, null, false);
        Assert.Equal(Path.Combine(Sessions(hub), rec.SessionId), b.Directory);
        Assert.True(File.Exists(b.ZipPath) && b.ZipBytes > 0);
        using var session = JsonDocument.Parse(File.ReadAllText(Path.Combine(b.Directory, "session.json")));
        var root = session.RootElement;
        Assert.Equal("completed", root.GetProperty("outcome").GetString());
        Assert.Equal("slow", root.GetProperty("note").GetString());
        Assert.True(root.GetProperty("feedback").GetProperty("latency").GetBoolean());
        Assert.Equal(JsonValueKind.Null, root.GetProperty("feedback").GetProperty("frameDrops").ValueKind);
        Assert.Equal("SceneA", root.GetProperty("plan").GetProperty("programName").GetString());
        Assert.Equal(1, root.GetProperty("sessionStarts").GetInt32());
        Assert.Contains(File.ReadLines(Path.Combine(b.Directory, "render.log")), l => l.Contains("renderlog begin"));
        Assert.Contains(File.ReadLines(Path.Combine(b.Directory, "events.jsonl")), l => l.Contains("app.start"));
        Assert.Equal(b.ZipPath, (await hub.CallAsync<DiagService.BundleDto>("diag.lastBundle")).ZipPath);
        var a = await hub.CallAsync<DiagService.AnalysisDto>("diag.reanalyze", b.Directory);
        Assert.Equal(b.Analysis?.Verdict, a.Verdict);
        // The runtime's figures follow the program: a loaded one is seen drawing slowly.
        Assert.InRange(SessionAnalysis.TryRead(b.Directory, SessionAnalysis.CurrentVersion)!.Counters["appFpsAvg"], 1, 30);

        // A repack rewrites the folder, and the records read it afresh.
        foreach (var note in new[] { "slow", "slow, repacked" })
        {
            await hub.CallAsync("diag.pack", note, true, null, false);
            Assert.EndsWith(note, (await hub.CallAsync<RecordsService.DetailDto>("records.load", b.Directory, false)).NoteText);
        }
    }

    // A crash ends the run as failed unless the plan restarts the program; either way it is a problem.
    // The benchmark's too, though its path ends the run apart from the standard one.
    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task Run_ProgramCrash(bool restart, bool bench)
    {
        using var hub = await Hub();
        var id = bench ? null : await AddApp(hub, "Crashy");
        if (bench) await hub.CallAsync("programs.set", "benchmark", App(hub, "LiquidBenchmark"));
        Environment.SetEnvironmentVariable("TESTAPP_CRASH_AFTER", "1.5");
        var start = await hub.CallAsync<DiagService.RunState>("diag.start", Plan(bench ? "benchmark" : "standard", id, restartApp: restart));
        Assert.False(start.StartFailed, start.StartError);
        if (restart)
        {
            var p = await ProgressUntil(hub, p => p.Events.Any(e => e.Code == "app.restart"));
            Assert.True(p.ProblemCount >= 1);
            await hub.CallAsync("diag.stop");
        }
        var rec = await Finished(hub);
        Assert.Equal(restart ? "Completed" : "Failed", rec.Outcome);
        Assert.True(rec.ProblemCount >= 1);
        Assert.Equal(restart, rec.FailureMessage is null);
    }

    // A runtime that dies mid-run is restarted, with the program after it, only where the plan says so.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Run_RuntimeCrash(bool restart)
    {
        using var hub = await Hub();
        var id = await AddApp(hub, "Steady");
        await hub.CallAsync("diag.start", Plan("standard", id, restartRuntime: restart));
        await ProgressUntil(hub, p => p.Phase == "Running");
        RuntimeTools.Ask(new System.Text.Json.Nodes.JsonObject { ["cmd"] = "crash" }, 500);
        if (restart)
        {
            await ProgressUntil(hub, p => p.Phase == "Running" && p.Events.Any(e => e.Code == "runtime.restart"));
            await hub.CallAsync("diag.stop");
        }
        var rec = await Finished(hub);
        Assert.Equal(restart ? "Completed" : "Failed", rec.Outcome);
        // one crash, one problem: the restarted runtime's start is not taken for a second one
        Assert.Equal(1, rec.ProblemCount);
    }

    [Fact]
    public async Task Run_BenchmarkEndsByItselfAndKeepsItsResults()
    {
        using var hub = await Hub();
        Environment.SetEnvironmentVariable("TESTAPP_RUNG_SECONDS", "0.2");
        await hub.CallAsync("programs.set", "benchmark", App(hub, "LiquidBenchmark"));
        var start = await hub.CallAsync<DiagService.RunState>("diag.start", Plan("benchmark"));
        Assert.False(start.StartFailed, start.StartError);
        var rec = await Finished(hub);
        Assert.True(rec.Outcome == "Completed", rec.FailureMessage);
        await hub.CallAsync("consent.accept");
        var b = await hub.CallAsync<DiagService.BundleDto>("diag.pack", null, null, null, null);
        var env = Link.Core.Benchmark.BenchmarkEnvelope.TryLoad(Path.Combine(b.Directory, "benchmark-1.json"));
        Assert.Equal(2, env!.Workloads.Count);
        Assert.All(env.Workloads, w => Assert.Equal(4, w.Rungs.Count));
    }

    [Fact]
    public async Task KeepSessions_PrunesOldSessions()
    {
        using var hub = await Hub(runtime: false);
        foreach (var id in new[] { "20240101-100000", "20240102-100000", "20240103-100000" })
        {
            var dir = Directory.CreateDirectory(Path.Combine(Sessions(hub), id)).FullName;
            File.WriteAllText(Path.Combine(dir, "session.json"), JsonSerializer.Serialize(new
            {
                schema = 1, id, startedUtc = DateTime.ParseExact(id, "yyyyMMdd-HHmmss", null).ToUniversalTime(),
                outcome = "completed", plan = new { name = "x", kind = "standard" },
            }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        }
        await hub.CallAsync("settings.update", JsonSerializer.SerializeToElement(new { KeepSessions = 1 }));
        Assert.Equal(new[] { "20240103-100000" }, Directory.GetDirectories(Sessions(hub)).Select(Path.GetFileName));
    }
}

/// <summary>The runtime-tool pipe is a socket in the temp folder, and .NET fixes its folder at first use; every
/// agent on this machine shares /tmp. So the test run takes a temp folder of its own before anything opens a
/// pipe, and the runtime stand-in and test programs it starts inherit it.</summary>
static class PrivateTemp
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        if (!OperatingSystem.IsWindows())
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("hubtests-").FullName);
    }
}
