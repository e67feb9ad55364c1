using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Link.Backend.Services;
using Link.Core.Analysis;
using Link.Core.Reports;
using Xunit;

namespace Link.Tests;

/// <summary>The Recordings tab over session folders written per the session-folder contract.</summary>
public class RecordsTests
{
    /// <summary>
    /// Timestamps and figures are written and read with the invariant culture, so they parse on any
    /// machine.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>One session as a diagnostic run leaves it: session.json, render.log (one block a second),
    /// events.jsonl, facts.json.</summary>
    public sealed record Fx(string Id, int Seconds = 20, double Fps = 60, int OnTime = 60, int Dropped = 0,
        string Outcome = "completed", string Gpu = "NVIDIA GeForce RTX 4070", bool Crash = false, bool Log = true, string Problem = "app.crash");

    static string SessionsOf(string root) => Path.Combine(root, "DORVIVIA", "Liquid", "Sessions");

    /// <summary>
    /// An id's first 15 characters are its start time, so "-2" suffixed ids parse too.
    /// </summary>
    static DateTime Begin(string id) => DateTime.ParseExact(id[..15], "yyyyMMdd-HHmmss", Inv);

    /// <summary>
    /// One block per second at start+1 … start+Seconds. With Log false the render.log is still
    /// written, but empty. A crash event, when present, is 5 s after start.
    /// </summary>
    static string Write(string sessions, Fx f)
    {
        var dir = Path.Combine(sessions, f.Id);
        Directory.CreateDirectory(dir);
        var start = Begin(f.Id);
        string at(double s) => start.AddSeconds(s).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
        var log = new List<string>();
        for (var i = 1; f.Log && i <= f.Seconds; i++)
            log.AddRange(new[]
            {
                $"renderlog begin seq={i} frames_total=60", $"renderlog App | Frames | fps = {f.Fps.ToString(Inv)}",
                "renderlog Warp | Frames | drawn = 60", $"renderlog Warp | Frames | onTime = {f.OnTime}",
                $"renderlog Warp | Frames | late = {60 - f.OnTime}", $"renderlog Warp | Frames | dropped = {f.Dropped}",
                "renderlog M2P | Latency | mid = avg 20 min 18 max 24", "renderlog end",
            }.Select(m => at(i) + " " + m));
        File.WriteAllLines(Path.Combine(dir, "render.log"), log);
        // Start has no kind, so it is taken as local time, the same as ToUniversalTime below.
        var crashMs = new DateTimeOffset(start.AddSeconds(5)).ToUnixTimeMilliseconds();
        File.WriteAllText(Path.Combine(dir, "events.jsonl"), f.Crash
            ? JsonSerializer.Serialize(new { kind = "runtime", code = f.Problem, epochMs = crashMs, message = "app crashed", isProblem = true }) + "\n" : "");
        File.WriteAllText(Path.Combine(dir, "session.json"), JsonSerializer.Serialize(new
        {
            schema = 1, id = f.Id, startedUtc = start.ToUniversalTime(), endedUtc = start.AddSeconds(f.Seconds + 1).ToUniversalTime(),
            outcome = f.Outcome, failureMessage = f.Outcome == "failed" ? "runtime lost" : null, problemCount = f.Crash ? 1 : 0,
            plan = new { name = "Standard", kind = "standard", switchMode = "none", durationMinutes = 1 },
            glasses = new { model = "DORVIVIA Pro", firmware = "1.2.3", displayMode = "3D", displayHz = 60 },
            runtime = new { version = "2.0.1" },
            device = new { model = "Desk PC", cpu = "Intel(R) Core(TM) i7 CPU", gpu = f.Gpu, os = "Windows 11" },
            sessionStarts = 1, sessionFailures = Array.Empty<string>(),
        }));
        File.WriteAllText(Path.Combine(dir, "facts.json"), """{"checks":{"hags":"off"},"device":{"ram":"32 GB"},"runtime":{}}""");
        return dir;
    }

    static async Task<(TestHub Hub, string Sessions)> Start(params Fx[] sessions)
    {
        // A fresh root per test. The language is fixed to English because titles are compared as
        // English text.
        var root = Directory.CreateTempSubdirectory("hubtest").FullName;
        foreach (var s in sessions) Write(SessionsOf(root), s);
        var hub = await TestHub.StartAsync(dataRoot: root);
        await hub.CallAsync("i18n.setLanguage", "en");
        return (hub, SessionsOf(root));
    }

    /// <summary>
    /// Good is healthy. Bad has 50/60 on-time, 3 drops a block and a crash. Down carries the
    /// runtime.down problem code instead.
    /// </summary>
    static readonly Fx Good = new("20260101-100000"), Bad = new("20260102-100000", OnTime: 50, Dropped: 3, Crash: true),
        Down = new("20260103-100000", Crash: true, Problem: "runtime.down");

    [Fact]
    public async Task List_IsNewestFirst_WithTheAnalysisFigures()
    {
        var (hub, sessions) = await Start(Good, Bad);
        using var _ = hub;
        var list = await hub.CallAsync<RecordsService.ListDto>("records.list");
        // Ids start with the date, so Bad (01-02) is newer than Good (01-01).
        Assert.Equal(new[] { Bad.Id, Good.Id }, list.Sessions.Select(s => s.Id));
        Assert.Equal(60, list.Sessions[1].AppFpsAvg);
        Assert.Equal(20, list.Sessions[1].RenderLogSeconds);
        Assert.Equal("Standard · DORVIVIA Pro", list.Sessions[0].Title);
        Assert.True(list.CanDelete);
        Assert.Equal(sessions, list.Root);
    }

    [Fact]
    public async Task Analyze_AndLoad_FollowTheLanguage()
    {
        var (hub, sessions) = await Start(Bad, Down);
        using var _ = hub;
        var dir = Path.Combine(sessions, Bad.Id);
        var a = await hub.CallAsync<RecordsService.AnalysisDto>("records.analyze", dir, false);
        Assert.Equal("Issues", a.Verdict);
        Assert.Contains(a.Issues, f => f.Code == "app.crash" && f.Times.SequenceEqual(new[] { 5.0 }) && f.Title == "App crashed");
        // A runtime that stopped is an issue too; a reading stored by an older analyzer is redone.
        var down = Path.Combine(sessions, Down.Id);
        // A stored reading one version behind says Healthy; it must be redone for the issue to
        // appear.
        File.WriteAllText(Path.Combine(down, "analysis.json"), $$"""{"analyzerVersion":{{SessionAnalysis.CurrentVersion - 1}},"verdict":"Healthy"}""");
        Assert.Contains((await hub.CallAsync<RecordsService.DetailDto>("records.load", down, false)).Analysis.Issues,
            f => f.Code == "runtime.down" && f.Title == "Runtime stopped");
        var en = await hub.CallAsync<RecordsService.DetailDto>("records.load", dir, false);
        Assert.True(en.HasRenderLog);
        Assert.Equal("Completed", en.OutcomeText);
        // 50 of 60 warps on time is 83.3 %.
        Assert.Contains(en.Kpis, k => k.Label == "On-time warps" && k.Value == "83.3" && k.IsProblem);
        Assert.Contains(en.Files, f => f.Name == "render.log" && f.CanOpen);
        Assert.Single(en.Events, e => e.IsProblem && e.Offset == "+00:05");

        // The language has to be offered before it can be chosen. English is restored at the end.
        await hub.CallAsync("i18n.offer", (object)new[] { "zh-CN", "en" });
        await hub.CallAsync("i18n.setLanguage", "zh-CN");
        var zh = await hub.CallAsync<RecordsService.DetailDto>("records.load", dir, false);
        Assert.Equal("已完成", zh.OutcomeText);
        Assert.Equal("程序崩溃", zh.Analysis.Issues.First(f => f.Code == "app.crash").Title);
        await hub.CallAsync("i18n.setLanguage", "en");
    }

    [Fact]
    public async Task Moment_DescribesTheBlockAtThatSecond_OnARecordedAndAnImportedSession()
    {
        var (hub, sessions) = await Start(Good);
        using var _ = hub;
        var zip = Path.Combine(Path.GetTempPath(), $"imp-{Guid.NewGuid():N}.zip");
        ZipFile.CreateFromDirectory(Path.Combine(sessions, Good.Id), zip);
        // Last is the folder the zip was imported into.
        var imported = (await hub.CallAsync<RecordsService.ImportResult>("records.import", (object)new[] { zip })).Last!;
        foreach (var (dir, isImported) in new[] { (Path.Combine(sessions, Good.Id), false), (imported, true) })
        {
            // Blocks sit on whole seconds, so 5.2 s opens the block at 5.
            var m = await hub.CallAsync<RecordsService.MomentDto>("records.moment", dir, isImported, 5.2);
            Assert.Equal(5, m.Seconds, 1);
            Assert.Equal("+00:05", m.Title);
            Assert.Contains("renderlog begin seq=5", m.RawText);
            Assert.Contains(m.Fields, s => s.Counts.Count + s.Stats.Count > 0);
        }
    }

    [Fact]
    public async Task Compare_OrdersOldestFirst_AndMarksBestAndWorst()
    {
        // Start dates 01-04, 01-01, 01-03 and 01-02 at 45, 60, 30 and 45 fps; the last has no
        // render log. Two sessions give 01-01 best and 01-04 worst. Four give 60 best, none, 30
        // worst and 45 unbadged, in date order.
        Fx[] four = [new("20260104-100000", Fps: 45), Good, new("20260103-100000", Fps: 30), new("20260102-100000", Fps: 45, Log: false)];
        var (hub, sessions) = await Start(four);
        using var _ = hub;
        foreach (var n in new[] { 2, 4 })
        {
            var dirs = four.Take(n).Select(f => Path.Combine(sessions, f.Id)).ToArray();
            var c = await hub.CallAsync<JsonElement>("records.compare", dirs, new bool[n]);
            var cols = c.GetProperty("Columns").EnumerateArray().Select(x => x.GetProperty("Title").GetString()).ToList();
            Assert.Equal(four.Take(n).Select(f => Begin(f.Id).ToString("MM-dd HH:mm", Inv)).Order(), cols);
            var fps = c.GetProperty("Rows").EnumerateArray().First(r => r.GetProperty("Metric").GetString() == "Average FPS").GetProperty("Cells");
            var cells = fps.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Null ? null
                : x.GetProperty("Text").GetString() + "|" + x.GetProperty("Badge").GetString()).ToList();
            string?[] expected = n == 2 ? ["60.0 fps|best", "45.0 fps|worst"] : ["60.0 fps|best", null, "30.0 fps|worst", "45.0 fps|"];
            Assert.Equal(expected, cells);
        }
    }

    [Fact]
    public async Task Fleet_GroupsPerComputer_AndExportsUtf8Csv()
    {
        // Good and Bad share a GPU and count as one computer. The AMD session and Bad both miss
        // on-time warps, so that issue spans both devices.
        var (hub, sessions) = await Start(Good, Bad, new Fx("20260105-100000", Gpu: "AMD Radeon RX 7800", OnTime: 50));
        using var _ = hub;
        var fleet = await hub.CallAsync<RecordsService.FleetDto>("records.fleet");
        Assert.Equal(2, fleet.Devices.Count);
        var nvidia = Assert.Single(fleet.Devices, d => d.Sub.Contains("2 sessions"));
        Assert.Equal("Issues", nvidia.Verdict);
        Assert.Equal(Path.Combine(sessions, Bad.Id), nvidia.NewestDirectory);
        var onTime = Assert.Single(fleet.Issues, i => i.Code == "warp.onTime");
        Assert.Equal("2 of 2 devices", onTime.CountText);

        // A session that cannot be read (its render log a dangling link) is left out of the CSV as out of the view.
        var broken = Write(sessions, new Fx("20260106-100000"));
        File.Delete(Path.Combine(broken, "render.log"));
        File.CreateSymbolicLink(Path.Combine(broken, "render.log"), Path.Combine(broken, "gone.log"));
        var csv = Path.Combine(sessions, "..", "fleet.csv");
        await hub.CallAsync("records.fleetCsv", csv);
        var bytes = File.ReadAllBytes(csv);
        // The file starts with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = File.ReadAllLines(csv);
        Assert.StartsWith("session,started,", lines[0]);
        Assert.Equal(4, lines.Length);
    }

    [Fact]
    public async Task Import_TakesZipsAndFolders_AndNamesTheBadFile()
    {
        var (hub, sessions) = await Start();
        using var _ = hub;
        var src = Write(Directory.CreateTempSubdirectory("src").FullName, Good);
        var bad = Path.Combine(Path.GetTempPath(), $"broken-{Guid.NewGuid():N}.zip");
        File.WriteAllText(bad, "not a zip");
        // The same folder imported twice keeps both copies, the second with a "-2" suffix. The
        // broken zip is reported under its file name.
        var r = await hub.CallAsync<RecordsService.ImportResult>("records.import", (object)new[] { src, bad, src });
        Assert.Equal(Path.Combine(sessions, Good.Id + "-2"), r.Last);
        var error = Assert.Single(r.Errors);
        Assert.Equal(Path.GetFileName(bad), error.Key);
        Assert.Contains(Path.GetFileName(bad), error.Value);
        var list = await hub.CallAsync<RecordsService.ListDto>("records.list");
        Assert.All(list.Sessions, s => Assert.True(s.Imported));
        Assert.Equal(2, list.Sessions.Count);
    }

    [Fact]
    public async Task Delete_RemovesOnlyInTheStandardFolder_AndOpenFolderAnswers()
    {
        var (hub, sessions) = await Start(Good, Bad);
        using (hub)
        {
            var gone = await hub.CallAsync<string[]>("records.delete", (object)new[] { Path.Combine(sessions, Good.Id) });
            Assert.Equal(new[] { Path.Combine(sessions, Good.Id) }, gone);
            Assert.False(Directory.Exists(Path.Combine(sessions, Good.Id)));
            await hub.CallAsync("records.openFolder");
        }
        var other = Directory.CreateTempSubdirectory("other").FullName;
        Write(other, Good);
        // Sessions read from a folder given on the command line can be listed but never deleted.
        using var hub2 = await TestHub.StartAsync(["--sessions", other]);
        Assert.False((await hub2.CallAsync<RecordsService.ListDto>("records.list")).CanDelete);
        Assert.Empty(await hub2.CallAsync<string[]>("records.delete", (object)new[] { Path.Combine(other, Good.Id) }));
        Assert.True(Directory.Exists(Path.Combine(other, Good.Id)));
    }

    public static TheoryData<Fx, AnalysisVerdict, string[]> Verdicts => new()
    {
        { new("20260101-100000"), AnalysisVerdict.Healthy, [] },
        { new("20260101-100000", OnTime: 55), AnalysisVerdict.Issues, ["warp.onTime"] },
        { new("20260101-100000", Dropped: 1), AnalysisVerdict.Issues, ["warp.drops"] },
        { new("20260101-100000", Fps: 40), AnalysisVerdict.Issues, ["app.fpsLow"] },
        { new("20260101-100000", Crash: true), AnalysisVerdict.Issues, ["app.crash"] },
        { new("20260101-100000", Outcome: "failed"), AnalysisVerdict.Failed, ["session.failed"] },
        { new("20260101-100000", Log: false), AnalysisVerdict.NeedsData, [] },
    };

    [Theory, MemberData(nameof(Verdicts))]
    public void Analyzer_JudgesTheSession(Fx fx, AnalysisVerdict verdict, string[] issues)
    {
        var dir = Write(Directory.CreateTempSubdirectory("an").FullName, fx);
        var a = SessionAnalyzer.AnalyzeDirectory(dir, imported: false);
        Assert.Equal(verdict, a.Verdict);
        // Info findings are not counted as issues.
        Assert.Equal(issues, a.Findings.Where(f => f.Severity != FindingSeverity.Info).Select(f => f.Code));
        Assert.Equal(issues.Length, a.IssueCount);
        // Written, and read back the same.
        Assert.Equal(verdict, SessionAnalysis.TryRead(dir, SessionAnalysis.CurrentVersion)?.Verdict);
        // A reading asked for under a newer analyzer version is treated as absent.
        Assert.Null(SessionAnalysis.TryRead(dir, SessionAnalysis.CurrentVersion + 1));
    }

    [Fact]
    public void Prune_KeepsTheNewestRecorded_AndEveryImported()
    {
        var root = Directory.CreateTempSubdirectory("prune").FullName;
        foreach (var id in new[] { "20260101-100000", "20260102-100000", "20260103-100000" }) Write(root, new Fx(id));
        // The oldest session is marked imported.
        File.WriteAllText(Path.Combine(Write(root, new Fx("20251201-100000")), "imported.flag"), "x");
        var store = new SessionStore(root);
        // Pruning to 0 removes nothing. Pruning to 1 keeps the newest recorded session plus every
        // imported one.
        Assert.Equal(0, store.Prune(0));
        Assert.Equal(2, store.Prune(1));
        Assert.Equal(new[] { "20260103-100000", "20251201-100000" }, store.List().Select(e => e.Id));
    }
}
