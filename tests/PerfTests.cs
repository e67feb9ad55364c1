/*
 * Drives the performance page through the test hub's calls and notifications: tests write
 * render-log blocks and event lines into the service log under the hub's data root, then check the
 * monitor's ticks, charts, flags, moments and saved sessions. Hub() points the runtime loader at a
 * manifest through the XR_RUNTIME_JSON environment variable, and Dispose clears it so a later test
 * starts with no runtime. Block builds one begin/end-framed block with a single timestamp, and
 * Append adds lines to the log the monitor reads. The later tests call RenderLog, PerfFlags,
 * MomentInspector, ServiceLogTail and FrameDump directly on blocks placed relative to the fixed
 * local time T0.
 */
using System.Globalization;
using System.Text.Json;
using Link.Core.Analysis;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Xunit;

namespace Link.Tests;

/// <summary>The performance page: the live monitor over a service log the test writes as the runtime would,
/// the thresholds, the marker switches and frame dumps; then the rules the monitor rests on.</summary>
public sealed class PerfTests : IDisposable
{
    /// <summary>
    /// Environment variables are process-wide, so a manifest path left set here would make the
    /// no-runtime tests see a runtime; xUnit disposes the class instance after each test.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("XR_RUNTIME_JSON", null);

    /// <summary>
    /// The runtime folder holds what the runtime would write (logs, switches, pose and frame
    /// dumps); the second folder is where the app keeps its Monitor captures and saved Sessions, as
    /// the save and discard tests assert.
    /// </summary>
    static string RuntimeDir(TestHub hub) => Path.Combine(hub.DataRoot, "DORVIVIA", "Runtime");
    static string LinkDir(TestHub hub) => Path.Combine(hub.DataRoot, "DORVIVIA", "Liquid");

    /// <summary>A hub with the brand runtime installed (its manifest named by the loader's override).</summary>
    static async Task<TestHub> Hub()
    {
        // The hub starts first so that the manifest can be written under its own data root.
        var hub = await TestHub.StartAsync();
        var manifest = Path.Combine(hub.DataRoot, "runtime.json");
        // The version 1.2.3 written here is what the saved session.json later reports as the
        // runtime version.
        File.WriteAllText(manifest, """{"file_format_version":"1.0.0","runtime":{"name":"DORVIVIA Runtime","library_path":"dorvivia_runtime.so","version":"1.2.3"}}""");
        Environment.SetEnvironmentVariable("XR_RUNTIME_JSON", manifest);
        return hub;
    }

    /// <summary>
    /// The local time is written with millisecond precision in the invariant culture, so the log
    /// text reads the same under any current culture, in the form "yyyy-MM-dd HH:mm:ss.fff
    /// message".
    /// </summary>
    static string Line(DateTime local, string message) =>
        local.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message;

    /// <summary>
    /// Without an app name the empty spread adds nothing, so a block has nine lines from begin to
    /// end and ten with an app; frame cost avg 5.5 max 9, drawn 60, onTime 57 and the single late
    /// frame are fixed, and only fps, M2P average, drops and frames_total vary.
    /// </summary>
    static string[] Block(DateTime local, int seq, double fps, double m2p, int dropped = 0, int frames = 90, string? app = null) =>
    [
        Line(local, $"renderlog begin seq={seq} frames_total={frames}"),
        .. app is null ? [] : new[] { Line(local, $"renderlog App | Info | name = {app}") },
        Line(local, $"renderlog App | Frames | fps = {fps}"),
        Line(local, "renderlog App | Cost | frame = avg 5.5 min 3 max 9"),
        Line(local, "renderlog Warp | Frames | drawn = 60"),
        Line(local, "renderlog Warp | Frames | onTime = 57"),
        Line(local, $"renderlog Warp | Frames | dropped = {dropped}"),
        Line(local, $"renderlog M2P | Latency | mid = avg {m2p} min 10 max 60"),
        Line(local, "renderlog late frame=812 slot=1 cpu=4.5 bridge=0.5 gpu=12 done=17"),
        Line(local, "renderlog end"),
    ];

    /// <summary>
    /// The logs folder is created first because the test may write before anything else has made
    /// it.
    /// </summary>
    static void Append(TestHub hub, IEnumerable<string> lines)
    {
        var log = Path.Combine(RuntimeDir(hub), "logs", "service.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.AppendAllLines(log, lines);
    }

    /// <summary>
    /// Returns the first tick that satisfies done, or else the ninth tick (i reaches 8), so a
    /// condition that is never met ends in a failed assert rather than a wait with no end.
    /// </summary>
    static async Task<JsonElement> TickUntil(TestHub hub, Func<JsonElement, bool> done)
    {
        for (int i = 0; ; i++)
        {
            var tick = await hub.WaitNotificationAsync("perf.monitor.tick");
            if (done(tick) || i == 8) return tick;
        }
    }

    [Fact]
    public async Task Start_without_runtime_says_so()
    {
        // Built with TestHub.StartAsync rather than Hub(), so no manifest is set and start reports
        // that no runtime is present.
        using var hub = await TestHub.StartAsync();
        var state = await hub.CallAsync<JsonElement>("perf.monitor.start");
        Assert.False(state.GetProperty("IsRunning").GetBoolean());
        Assert.Equal(L.T("perf.monitor.noRuntime"), state.GetProperty("StatusText").GetString());
        Assert.False(state.GetProperty("IsBusy").GetBoolean());
    }

    [Fact]
    public async Task Monitor_ticks_flags_charts_moment_and_saves_a_session()
    {
        using var hub = await Hub();
        // The page is made visible before start; the switch test passes 1 as the second argument
        // instead and then receives live log lines.
        await hub.CallAsync("perf.setVisible", true, 0);
        Assert.True((await hub.CallAsync<JsonElement>("perf.monitor.start")).GetProperty("IsRunning").GetBoolean());
        // Local now, so the blocks fall after the moment the capture started.
        var t0 = DateTime.Now;
        // The first block (60 fps, M2P 12) names the app Early; the second, one second later, has
        // M2P 45 and 3 drops; a ptp.step problem event follows in the same second.
        Append(hub, Block(t0, 1, 60, 12, app: "Early").Concat(Block(t0.AddSeconds(1), 2, 60, 45, dropped: 3))
            .Append(Line(t0.AddSeconds(1), "event ptp.step problem offset=3ms")));

        // The event is the last line appended, so once a tick carries it both blocks have been
        // read.
        var tick = await TickUntil(hub, t => t.GetProperty("Events").GetArrayLength() == 1);
        // Tile 0 shows the latest app fps; tile 4 begins with the second block's three dropped
        // frames.
        Assert.Equal("60", tick.GetProperty("Tiles")[0].GetProperty("Value").GetString());
        Assert.Equal("3 / 0", tick.GetProperty("Tiles")[4].GetProperty("Value").GetString());
        // M2P 45 > 30 and 3 drops >= 1 in one second: two flags under the default thresholds.
        var charts = await hub.CallAsync<JsonElement>("perf.monitor.charts");
        Assert.Equal(2, charts.GetProperty("Flags").GetArrayLength());
        // A pan on a capture younger than the 10 s minimum width shows the whole capture.
        var view = await hub.CallAsync<JsonElement>("perf.monitor.setView", false, 0.0, 20.0);
        Assert.Equal(0, view.GetProperty("ViewMin").GetDouble());
        Assert.Equal(view.GetProperty("End").GetDouble(), view.GetProperty("ViewMax").GetDouble(), 3);

        // The first flag's start time opens the moment at the nearest block, seq 2, which carries
        // one late frame and whose log includes the problem event.
        var at = charts.GetProperty("Flags")[0].GetProperty("Seconds").GetDouble();
        var moment = await hub.CallAsync<JsonElement>("perf.monitor.moment", at);
        Assert.Contains("2", moment.GetProperty("Moment").GetProperty("Subtitle").GetString());
        Assert.Single(moment.GetProperty("Moment").GetProperty("LateFrames").EnumerateArray());
        Assert.Contains(moment.GetProperty("Log").EnumerateArray(), l => l.GetProperty("Kind").GetString() == "problem");

        // One app was connected before the capture, the other during it: the saved plan names both.
        Append(hub, [Line(t0.AddSeconds(2), "event client.connect info app=Late api=d3d11 pid=42")]);
        // Stop keeps the capture until it is saved or discarded.
        var stopped = await hub.CallAsync<JsonElement>("perf.monitor.stop");
        Assert.True(stopped.GetProperty("State").GetProperty("HasCapture").GetBoolean());
        // Save writes a session folder under Sessions with a zip of the same name beside it, and
        // then clears the capture.
        var saved = await hub.CallAsync<JsonElement>("perf.monitor.save");
        var dir = saved.GetProperty("Directory").GetString()!;
        Assert.False(saved.GetProperty("State").GetProperty("HasCapture").GetBoolean());
        Assert.False(saved.GetProperty("State").GetProperty("IsBusy").GetBoolean());
        Assert.StartsWith(Path.Combine(LinkDir(hub), "Sessions"), dir);
        Assert.True(File.Exists(dir + ".zip"));
        var session = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "session.json"))).RootElement;
        Assert.Equal("monitor", session.GetProperty("plan").GetProperty("kind").GetString());
        // Early comes from the first block's Info line and Late from the client.connect event; the
        // names are joined with ", " in that order.
        Assert.Equal("Early, Late", session.GetProperty("plan").GetProperty("programName").GetString());
        Assert.Equal("1.2.3", session.GetProperty("runtime").GetProperty("version").GetString());
        Assert.Equal(System.Runtime.InteropServices.RuntimeInformation.OSDescription, session.GetProperty("device").GetProperty("os").GetString());
        // events.jsonl holds one JSON object per line: the two flags and the ptp.step problem
        // event among them.
        var events = File.ReadAllLines(Path.Combine(dir, "events.jsonl")).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.Equal(2, events.Count(e => e.GetProperty("kind").GetString() == "flag"));
        Assert.Contains(events, e => e.GetProperty("code").GetString() == "ptp.step" && e.GetProperty("isProblem").GetBoolean());
        // render.log keeps the raw block lines, so parsing it again yields the two captured
        // blocks.
        Assert.Equal(2, RenderLog.Parse(File.ReadAllLines(Path.Combine(dir, "render.log"))).Blocks.Count);
    }

    [Fact]
    public async Task Empty_stop_and_discard_leave_nothing_behind()
    {
        using var hub = await Hub();
        await hub.CallAsync("perf.monitor.start");
        // A stop with nothing read reports no capture and the stoppedEmpty text.
        var empty = await hub.CallAsync<JsonElement>("perf.monitor.stop");
        Assert.False(empty.GetProperty("State").GetProperty("HasCapture").GetBoolean());
        Assert.Equal(L.T("perf.monitor.stoppedEmpty"), empty.GetProperty("State").GetProperty("StatusText").GetString());

        await hub.CallAsync("perf.monitor.start");
        Append(hub, Block(DateTime.Now, 1, 60, 12));
        Assert.True((await hub.CallAsync<JsonElement>("perf.monitor.stop")).GetProperty("State").GetProperty("HasCapture").GetBoolean());
        // Discard removes the capture's folder under Monitor and never creates Sessions.
        var state = await hub.CallAsync<JsonElement>("perf.monitor.discard");
        Assert.False(state.GetProperty("HasCapture").GetBoolean());
        Assert.Empty(Directory.GetDirectories(Path.Combine(LinkDir(hub), "Monitor")));
        Assert.False(Directory.Exists(Path.Combine(LinkDir(hub), "Sessions")));
    }

    [Fact]
    public async Task Thresholds_are_clamped_and_kept_in_settings()
    {
        string root;
        using (var hub = await TestHub.StartAsync())
        {
            root = hub.DataRoot;
            // Defaults are 90 % of the refresh rate for fps, 95 % frames on time, 30 ms M2P and 1
            // drop.
            var t = await hub.CallAsync<JsonElement>("perf.thresholds.get");
            Assert.Equal((90.0, 95.0, 30.0, 1), (t.GetProperty("FpsPct").GetDouble(), t.GetProperty("OnTimePct").GetDouble(),
                t.GetProperty("M2pMs").GetDouble(), t.GetProperty("Drops").GetInt32()));
            // Named arguments set only fpsPct and drops; the call returns null.
            Assert.Equal(JsonValueKind.Null, (await hub.CallNamedAsync<JsonElement>("perf.thresholds.set", new { fpsPct = 150.0, drops = 3 })).ValueKind);
        }
        // A second hub on the same data root shows the values were stored: 150 % is clamped to
        // 100, drops stay 3 and the M2P value that was not passed keeps its default of 30.
        using var again = await TestHub.StartAsync(dataRoot: root);
        var kept = await again.CallAsync<JsonElement>("perf.thresholds.get");
        Assert.Equal(100, kept.GetProperty("FpsPct").GetDouble());
        Assert.Equal(3, kept.GetProperty("Drops").GetInt32());
        Assert.Equal(30, kept.GetProperty("M2pMs").GetDouble());
    }

    [Fact]
    public async Task Switches_pose_dump_and_live_log()
    {
        using var hub = await TestHub.StartAsync();
        var switches = Path.Combine(RuntimeDir(hub), "switches");
        // Turning the render log on creates RenderLog.on in the switches folder.
        var on = await hub.CallAsync<JsonElement>("perf.log.setSwitch", true);
        Assert.True(on.GetProperty("On").GetBoolean() && on.GetProperty("Ok").GetBoolean());
        Assert.True(File.Exists(Path.Combine(switches, "RenderLog.on")));
        // While a RenderLog.held file exists, switching off still reports On together with Held.
        File.WriteAllText(Path.Combine(switches, "RenderLog.held"), "");
        var held = await hub.CallAsync<JsonElement>("perf.log.setSwitch", false);
        Assert.True(held.GetProperty("On").GetBoolean() && held.GetProperty("Held").GetBoolean());

        Assert.True((await hub.CallAsync<JsonElement>("perf.log.setPoseDump", true)).GetProperty("On").GetBoolean());
        // A posedump CSV in the runtime folder is reported by info as the file being written.
        File.WriteAllText(Path.Combine(RuntimeDir(hub), "posedump-20260101-120000.csv"), "t,x,y,z\n");
        var info = await hub.CallAsync<JsonElement>("perf.log.info");
        Assert.Equal("posedump-20260101-120000.csv", info.GetProperty("PoseDump").GetProperty("Writing").GetString());
        Assert.EndsWith(Path.Combine("logs", "service.log"), info.GetProperty("Path").GetString());

        // This line is written before the page shows its log, yet it still arrives below as the
        // first, plain line.
        Append(hub, [Line(DateTime.Now, "service start version=1.2.3")]);
        await hub.CallAsync("perf.setVisible", true, 1);
        Append(hub, [Line(DateTime.Now, "event app.crash problem app=demo")]);
        Assert.True((await hub.WaitNotificationAsync("perf.log.switch")).GetProperty("Held").GetBoolean());
        var kinds = new List<string>();
        // Lines may arrive split across several notifications, so kinds are collected until both
        // have come.
        while (kinds.Count < 2)
            kinds.AddRange((await hub.WaitNotificationAsync("perf.log.lines")).GetProperty("Lines").EnumerateArray()
                .Select(l => l.GetProperty("Kind").GetString()!));
        Assert.Equal(["plain", "problem"], kinds);
    }

    [Fact]
    public async Task Frame_dumps_are_listed_newest_first_and_need_the_runtime()
    {
        using var hub = await TestHub.StartAsync();
        // Two dump folders, each with a framedump.json; the list must order them by their time
        // field, b first, and format that time as "yyyy-MM-dd HH:mm:ss".
        foreach (var (name, time, frames) in new[] { ("a", "2026-01-01T10:00:00", 3), ("b", "2026-01-02T10:00:00", 5) })
        {
            var dir = Directory.CreateDirectory(Path.Combine(RuntimeDir(hub), "framedumps", name)).FullName;
            File.WriteAllText(Path.Combine(dir, "framedump.json"),
                $$"""{"trigger":"fd1","frames":{{frames}},"note":"n {{name}}","output":"left","crossGpu":true,"time":"{{time}}"}""");
        }
        var list = await hub.CallAsync<JsonElement>("perf.frames.list");
        Assert.Equal(["b", "a"], list.EnumerateArray().Select(c => c.GetProperty("Name").GetString()));
        Assert.Equal("2026-01-02 10:00:00", list[0].GetProperty("Time").GetString());
        Assert.Equal(5, list[0].GetProperty("Frames").GetInt32());

        // No manifest is set in this test, so a capture request fails with the localized noRuntime
        // error.
        var capture = await hub.CallAsync<JsonElement>("perf.frames.capture", 4, "note");
        Assert.False(capture.GetProperty("Ok").GetBoolean());
        Assert.Equal(L.T("perf.frames.noRuntime"), capture.GetProperty("Error").GetString());
    }

    static System.Diagnostics.Process Stub(TestHub hub, params string[] args)
    {
        // Stderr is redirected so the script's output stays out of the test console.
        var psi = new System.Diagnostics.ProcessStartInfo("python3") { RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(TestHub.StubsDir, args[0]));
        foreach (var a in args[1..]) psi.ArgumentList.Add(a);
        // XDG_DATA_HOME points the script at the hub's data root, so it reads and writes the same
        // runtime folders as the hub.
        psi.Environment["XDG_DATA_HOME"] = hub.DataRoot;
        return System.Diagnostics.Process.Start(psi)!;
    }

    [Fact]
    public async Task Monitor_and_frame_dump_against_the_runtime_stand_in()
    {
        using var hub = await Hub();
        using var runtime = Stub(hub, "runtime.py");
        // The app runs for 30 seconds under a load of 20000, long enough for the monitor and a
        // frame dump.
        using var app = Stub(hub, "testapp.py", "--app", "demo", "--seconds", "30", "--load", "20000");
        try
        {
            await hub.CallAsync("perf.log.setSwitch", true);
            await hub.CallAsync("perf.setVisible", true, 0);
            await hub.CallAsync("perf.monitor.start");
            // Waits until tile 0 shows a value in place of the "—" placeholder.
            var tick = await TickUntil(hub, t => t.GetProperty("Tiles")[0].GetProperty("Value").GetString() != "—");
            // A loaded app's own figures: about 18 fps, each frame tens of milliseconds.
            Assert.InRange(double.Parse(tick.GetProperty("Tiles")[0].GetProperty("Value").GetString()!, CultureInfo.InvariantCulture), 1, 30);
            // Tile 3 holds the per-frame time, checked to be within 20–500 ms.
            Assert.InRange(double.Parse(tick.GetProperty("Tiles")[3].GetProperty("Value").GetString()!, CultureInfo.InvariantCulture), 20, 500);

            var capture = await hub.CallAsync<JsonElement>("perf.frames.capture", 3, "look here");
            Assert.True(capture.GetProperty("Ok").GetBoolean());
            // The dump result comes as a notification, awaited with a longer 20000 timeout; it
            // must report three frames written.
            var done = await hub.WaitNotificationAsync("perf.frames.done", 20000);
            Assert.Equal(("written", 3), (done.GetProperty("Outcome").GetString(), done.GetProperty("Frames").GetInt32()));
            var list = await hub.CallAsync<JsonElement>("perf.frames.list");
            // The newest listed dump is the one just written, with its note kept.
            Assert.Equal(done.GetProperty("Dir").GetString(), list[0].GetProperty("Dir").GetString());
            Assert.Equal("look here", list[0].GetProperty("Note").GetString());
            await hub.CallAsync("perf.monitor.stop");
            await hub.CallAsync("perf.monitor.discard");
        }
        finally
        {
            // Both processes are killed in finally, so they end even when an assert fails.
            app.Kill();
            runtime.Kill();
        }
    }

    // ------------------------------------------------------------ rules

    static readonly DateTime T0 = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Local);

    [Theory]
    [InlineData(0, 0)]   // frames_total 0: the runtime draining its pool, no block
    [InlineData(90, 1)]
    public void Blocks_parse_with_frames_only(int frames, int count)
    {
        // The prepended begin for seq 6 is never ended and yields no block; a block with
        // frames_total 0 is dropped too, while the event line is still parsed.
        var log = RenderLog.Parse(Block(T0, 7, 59.5, 20, dropped: 2, frames: frames)
            .Prepend(Line(T0, "renderlog begin seq=6 frames_total=90"))   // unpaired: never ended
            .Append(Line(T0, "event session.begin info app=demo")));
        Assert.Equal(count, log.Blocks.Count);
        Assert.Single(log.Events);
        if (count == 0) return;
        var b = log.Blocks[0];
        // Every field comes from Block: seq 7, app fps 59.5, cost avg 5.5, drawn 60, onTime 57,
        // drops 2, M2P 20.
        Assert.Equal((7L, 59.5, 5.5, 60, 57, 2, 20.0), (b.Seq, b.AppFps!.Value, b.AppCostAvg!.Value, b.DrawTop!.Value, b.OnTime!.Value, b.DropTotal, b.M2pAvg!.Value));
        Assert.Equal(T0.ToUniversalTime(), b.ArrivedUtc);
        Assert.Equal(new LateFrame(812, 1, 4.5, 0.5, 12, 17), b.LateFrames.Single());
        // The nine raw lines include begin and end, since no app line was added.
        Assert.Equal(9, b.RawLines.Count);
        Assert.Contains(b.Fields, f => f is { Section: "App", Group: "Cost", Key: "frame", IsSingle: false, Max: 9 });
    }

    /// <summary>
    /// Each tuple is (seconds after T0, fps, M2P average, drops); seq numbers run from 1 in order.
    /// </summary>
    static IReadOnlyList<RenderLogBlock> Blocks(params (double At, double Fps, double M2p, int Drops)[] spec) =>
        RenderLog.Parse(spec.SelectMany((s, i) => Block(T0.AddSeconds(s.At), i + 1, s.Fps, s.M2p, s.Drops))).Blocks;

    [Theory]
    [InlineData(60.0, 90, 95, 30, 3, "")]
    [InlineData(60.0, 90, 95, 19, 3, "M2pHigh@0.5")]          // one stretch over three blocks in a row
    [InlineData(60.0, 90, 95, 30, 2, "MissedPairings@2.1")]   // 1+1 drops in the same second
    [InlineData(60.0, 90, 95, 30, 0, "")]                     // drops flag off
    [InlineData(60.0, 95, 95, 30, 3, "FpsLow@0.5,FpsLow@6")]  // under 57 fps; the pause splits the stretch
    [InlineData(null, 95, 95, 30, 3, "")]                     // no refresh known: no FPS flag
    [InlineData(60.0, 90, 96, 30, 3, "LowOnTime@0.5,LowOnTime@6")]
    public void Flags_follow_the_thresholds(double? hz, double fpsPct, double onTime, double m2p, int drops, string expected)
    {
        // Traced with 60 Hz: 95 % gives 57 fps, so the blocks at 0.5, 1.5 and 2.1 are low, 2.6 is
        // not, and 6 starts a new stretch; at 90 % (54 fps) none are low. M2P 20 is over 19 for
        // the first three blocks only. The blocks at 2.1 and 2.6 drop 1 each in second 2, reaching
        // 2 but not 3. On time is 57/60 = 95 % in every block, under 96, and the gap before the
        // block at 6 starts a second stretch.
        var blocks = Blocks((0.5, 55, 20, 0), (1.5, 56, 20, 0), (2.1, 55, 20, 1), (2.6, 60, 12, 1), (6, 55, 12, 0));
        var flags = PerfFlags.Find(blocks, T0.ToUniversalTime(), new PerfThresholds(fpsPct, onTime, m2p, drops), hz);
        Assert.Equal(expected, string.Join(",", flags.Select(f => f.Kind + "@" + f.StartSeconds.ToString(CultureInfo.InvariantCulture))));
        Assert.All(flags, f => Assert.False(string.IsNullOrEmpty(f.Text)));
    }

    [Theory]
    [InlineData(1.4, 1.0, 0.0, 4.0)]
    [InlineData(99, 4.0, 1.0, null)]
    public void Moment_is_the_nearest_block(double seconds, double found, double? previous, double? next)
    {
        // The single event sits one second after T0, so its offset is 1.0 whichever block is
        // chosen.
        var events = new[] { SessionEvent.FromLogLine(Line(T0.AddSeconds(1), "event ptp.step problem"))! };
        var r = MomentInspector.Inspect(Blocks((0, 60, 12, 0), (1, 40, 50, 2), (4, 60, 12, 0)), events,
            T0.ToUniversalTime(), T0.ToUniversalTime(), "monitor", seconds);
        // At 1.4 s the block at 1 is nearest, with neighbours at 0 and 4; at 99 s the last block
        // at 4 is chosen, with no next block.
        Assert.Equal((found, previous, next), (r.Seconds, r.PreviousSeconds, r.NextSeconds));
        Assert.Equal(1.0, r.Events.Single().Offset);
        // Only the block at 1 (40 fps, M2P 50, 2 drops) gives a critical insight.
        Assert.Equal(found == 1 ? 1 : 0, r.Insights.Count(i => i.Severity == FindingSeverity.Critical));
        Assert.Equal(new[] { "App", "Warp", "M2P" }, r.Fields.Select(f => f.Name));
    }

    [Fact]
    public void Tail_keeps_partial_lines_and_restarts_after_rotation()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("tail").FullName, "service.log");
        // A tail on a file that does not exist yet returns no lines.
        var tail = new ServiceLogTail(path);
        Assert.Empty(tail.ReadNewLines());
        // "tw" has no line ending, so it is held back until the rest of the line arrives.
        File.WriteAllText(path, "one\ntw");
        Assert.Equal(["one"], tail.ReadNewLines());
        File.AppendAllText(path, "o\r\n");
        // The CR of "\r\n" is removed from the joined line.
        Assert.Equal(["two"], tail.ReadNewLines());
        // The file is replaced with 4 bytes, shorter than the 9 already read, and reading starts
        // again from the top.
        File.WriteAllText(path, "new\n");
        Assert.Equal(["new"], tail.ReadNewLines());
    }

    [Theory]
    [InlineData("framedump fd1 pending", "Pending||0|")]
    [InlineData("framedump fd1 pending\nframedump fd2 written dir=/x frames=1\nframedump fd1 written dir=/d/fd1 frames=4", "Written|/d/fd1|4|")]
    [InlineData("framedump fd1 failed reason=no client connected\nframedump fd1 written dir=/d frames=4", "Failed||0|no client connected")]
    [InlineData("framedump fd1 written dir=\"/d/a b\" frames=2", "Written|/d/a b|2|")]
    public void Frame_dump_outcome_is_read_from_the_log(string lines, string expected)
    {
        // The scan starts from a None result and reads only fd1 lines: the fd2 line is skipped, a
        // failure stays failed even after a later written line, and a quoted dir keeps its space.
        var r = FrameDump.Scan(lines.Split('\n').Select(l => Line(T0, l)), "fd1",
            new FrameDump.Result(FrameDump.Outcome.None, null, 0, null));
        Assert.Equal(expected, $"{r.Outcome}|{r.Dir}|{r.Frames}|{r.Reason}");
    }
}
