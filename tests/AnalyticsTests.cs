/*
 * Drives the Hub end to end against a local Python capture server that appends every event it
 * receives as one JSON line to a temporary file. The constructor starts that server, passing 0 as
 * the port and reading the actual port from its first output line, then writes the analytics key
 * file pointing both regions at it. Dispose removes the key file, clears LIQUID_ANALYTICS, stops
 * the server and deletes the capture file. Most tests start a Hub, drive it through its RPC calls,
 * then poll the capture file with WaitFor until a named event arrives. The last two tests exercise
 * RuntimeRecords and SessionTracker directly, with no Hub.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Link.Core.Analytics;
using Xunit;

namespace Link.Tests;

/// <summary>Usage reports, end to end through the program and the capture stand-in (stubs/capture_server.py).</summary>
public sealed class AnalyticsTests : IDisposable
{
    /// <summary>
    /// The key file sits in the test output folder; xUnit builds a new instance per test, so tests
    /// that rewrite or delete it get a fresh copy from the constructor next time.
    /// </summary>
    static readonly string KeyFile = Path.Combine(AppContext.BaseDirectory, AnalyticsEndpoints.FileName);
    readonly Process _capture;
    /// <summary>
    /// GetTempFileName creates the empty file, so Received reads zero lines before anything arrives
    /// instead of failing on a missing file.
    /// </summary>
    readonly string _received = Path.GetTempFileName();

    public AnalyticsTests()
    {
        // Needs python3 on the PATH.
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(TestHub.StubsDir, "capture_server.py"));
        psi.ArgumentList.Add("0");
        psi.ArgumentList.Add(_received);
        _capture = Process.Start(psi)!;
        // ReadLine blocks until the server prints its port, so the key file never names a port
        // before the server has reported one.
        var port = _capture.StandardOutput.ReadLine();
        // Both regions get the same host and key k1, so whichever region the Hub picks, events
        // reach this server carrying k1.
        var side = $"{{\"host\":\"http://127.0.0.1:{port}\",\"key\":\"k1\"}}";
        File.WriteAllText(KeyFile, $"{{\"overseas\":{side},\"domestic\":{side}}}");
    }

    public void Dispose()
    {
        File.Delete(KeyFile);
        // Reset so a value of LIQUID_ANALYTICS cannot carry over into the next test's Hub.
        Environment.SetEnvironmentVariable("LIQUID_ANALYTICS", null);
        _capture.Kill();
        File.Delete(_received);
    }

    /// <summary>
    /// Rereads the whole capture file on each call; every line must be a complete JSON object or
    /// parsing throws.
    /// </summary>
    List<JsonObject> Received() => File.ReadAllLines(_received).Select(l => JsonNode.Parse(l)!.AsObject()).ToList();

    /// <summary>
    /// Polls every 100 ms until an event with this name is in the file, then returns everything
    /// received so far, not only that event; after timeoutMs (10 s by default) it throws
    /// TimeoutException naming the event.
    /// </summary>
    async Task<List<JsonObject>> WaitFor(string @event, int timeoutMs = 10000)
    {
        for (var until = DateTime.UtcNow.AddMilliseconds(timeoutMs); DateTime.UtcNow < until; await Task.Delay(100))
            if (Received().Any(e => (string?)e["event"] == @event)) return Received();
        throw new TimeoutException("not received: " + @event);
    }

    [Fact]
    public async Task ServiceEventsReachTheCaptureServerWhileReportsAreOn()
    {
        using var hub = await TestHub.StartAsync();
        var got = await WaitFor("app:process_launch");
        var launch = got.First(e => (string?)e["event"] == "app:process_launch");
        Assert.Equal("k1", (string?)launch["api_key"]);
        Assert.True((bool)launch["properties"]!["is_first_launch"]!);
        Assert.NotNull(launch["properties"]!["$set_once"]);
        // The setting KeepSessions is reported in snake case as keep_sessions, and its value 7 as
        // the string "7".
        await hub.CallAsync("settings.update", JsonDocument.Parse("""{"KeepSessions":7}""").RootElement);
        got = await WaitFor("settings:value_change");
        Assert.Contains(got, e => (string?)e["properties"]!["setting"] == "keep_sessions" && (string?)e["properties"]!["value"] == "7");
        await hub.CallAsync("app.quit", "tray");
        got = await WaitFor("app:process_quit");
        Assert.Equal("tray", (string?)got.Last(e => (string?)e["event"] == "app:process_quit")["properties"]!["source"]);
    }

    [Fact]
    public async Task NothingIsSentWhileReportsAreOffOrWithoutKeys()
    {
        using (var hub = await TestHub.StartAsync())
        {
            // With UsageReports off, the track call returns false and the quit adds no line within
            // 1.5 s, yet analytics.recent still lists the event with status "off".
            await hub.CallAsync("settings.update", JsonDocument.Parse("""{"UsageReports":false}""").RootElement);
            var before = Received().Count;
            Assert.False(await hub.CallAsync<bool>("analytics.track", "video360:playback_end", new { end_reason = "user" }));
            await hub.CallAsync("app.quit", "tray");
            await Task.Delay(1500);
            Assert.Equal(before, Received().Count);
            var recent = await hub.CallAsync<List<JsonElement>>("analytics.recent");
            Assert.Equal("off", recent.First(r => r.GetProperty("Event").GetString() == "video360:playback_end").GetProperty("Status").GetString());
        }
        // With the key file gone the second Hub has no keys, so its track call is refused too.
        File.Delete(KeyFile);
        using var keyless = await TestHub.StartAsync();
        Assert.False(await keyless.CallAsync<bool>("analytics.track", "video360:playback_end", new { end_reason = "user" }));
        await keyless.CallAsync("app.quit", "tray");
        Assert.Empty(Received());
    }

    [Fact]
    public async Task UiEventsAreCheckedAgainstTheCatalogAndTheTrackersOwnNames()
    {
        using var hub = await TestHub.StartAsync();
        // made:up_event is not in the catalog and app:session_start is a name the tracker sends
        // itself, so both return false; a catalog event with its property returns true.
        Assert.False(await hub.CallAsync<bool>("analytics.track", "made:up_event", null));
        Assert.False(await hub.CallAsync<bool>("analytics.track", "app:session_start", null));
        Assert.True(await hub.CallAsync<bool>("analytics.track", "video360:playback_end", new { end_reason = "user" }));
        await hub.CallAsync("analytics.errorShown", "devices", "fw.busy");
        await hub.CallAsync("analytics.errorShown", "devices", "fw.busy");   // once per session
        await hub.CallAsync("analytics.shell", "120.0.6099.71-beta");
        await hub.CallAsync("app.quit", "tray");
        var got = await WaitFor("app:process_quit");
        // Single proves the second identical errorShown in the same session sent nothing.
        Assert.Single(got, e => (string?)e["event"] == "app:error_message_show");
        Assert.Contains(got, e => (string?)e["event"] == "video360:playback_end");
        // Refused events still appear in analytics.recent, marked "refused".
        Assert.Equal("refused", (await hub.CallAsync<List<JsonElement>>("analytics.recent"))
            .First(r => r.GetProperty("Event").GetString() == "made:up_event").GetProperty("Status").GetString());
    }

    [Fact]
    public async Task WindowSessionsScreensAndBrowsingAreReported()
    {
        using var hub = await TestHub.StartAsync();
        await hub.CallAsync("app.setWindowVisible", true, false, true, "shortcut");
        await hub.CallAsync("analytics.screen", "devices");
        // The browse counts come back as top-level properties of browse:usage_summary, so video 3
        // reads as 3.
        await hub.CallNamedAsync<JsonElement>("analytics.browse", new { site = "webspace", tabs = 2, counts = new Dictionary<string, int> { ["video"] = 3 } });
        await hub.CallAsync("app.quit", "window");
        var got = await WaitFor("app:session_end");
        var start = got.First(e => (string?)e["event"] == "app:session_start");
        Assert.Equal("devices", (string?)got.First(e => (string?)e["event"] == "$screen")["properties"]!["$screen_name"]);
        Assert.Equal(3, (int)got.First(e => (string?)e["event"] == "browse:usage_summary")["properties"]!["video"]!);
        var end = got.First(e => (string?)e["event"] == "app:session_end");
        Assert.Equal("quit", (string?)end["properties"]!["end_reason"]);
        Assert.Equal((string?)start["properties"]!["$session_id"], (string?)end["properties"]!["$session_id"]);
    }

    [Fact]
    public async Task ErrorsAreReportedWithARateLimit()
    {
        using var hub = await TestHub.StartAsync();
        // Eight exceptions go in (seven from the renderer, one from preload) and exactly five
        // $exception events must arrive; the user name in the message's path must not appear in
        // what is sent.
        for (var i = 0; i < 7; i++)
            await hub.CallNamedAsync<JsonElement>("analytics.exception", new { source = "renderer", type = "TypeError", message = "x is undefined at /home/alice/app.js", stack = "TypeError: x\n    at draw (app.js:10:5)" });
        await hub.CallAsync("analytics.exception", "preload", "TypeError", "ignored");
        await hub.CallNamedAsync<JsonElement>("analytics.processCrash", new { process = "gpu", reason = "crashed", exitCode = 5 });
        await hub.CallAsync("app.quit", "tray");
        var got = await WaitFor("app:process_quit");
        var errors = got.Where(e => (string?)e["event"] == "$exception").ToList();
        Assert.Equal(5, errors.Count);
        Assert.DoesNotContain("alice", errors[0].ToJsonString());
        Assert.Equal(5, (int)got.First(e => (string?)e["event"] == "app:process_crash")["properties"]!["exit_code"]!);
    }

    [Fact]
    public async Task TheOutboxSurvivesARestartAndAKilledSessionIsClosedNextTime()
    {
        // The working keys are kept to restore for the second run, which must then deliver the
        // first run's queued event (end_reason first_run).
        var keys = File.ReadAllText(KeyFile);
        // Nothing answers on port 9: the first run's events stay in its outbox.
        File.WriteAllText(KeyFile, """{"overseas":{"host":"http://127.0.0.1:9","key":"k1"},"domestic":{"host":"http://127.0.0.1:9","key":"k1"}}""");
        string root;
        using (var hub = await TestHub.StartAsync())
        {
            root = hub.DataRoot;
            await hub.CallAsync("analytics.track", "video360:playback_end", new { end_reason = "first_run" });
        }
        // A run that was killed leaves its open session behind.
        File.WriteAllText(Path.Combine(root, "DORVIVIA", "Liquid", "Analytics", "analytics-open.json"),
            """{"id":"s-killed","started":"2026-01-01T10:00:00Z","last_seen":"2026-01-01T10:05:00Z","entry":"shortcut"}""");
        File.WriteAllText(KeyFile, keys);
        // The second Hub reuses the first one's data root, so it finds both the outbox and the
        // open-session file.
        using var again = await TestHub.StartAsync(dataRoot: root);
        await again.CallAsync("app.quit", "tray");
        var got = await WaitFor("app:session_end");
        Assert.Contains(got, e => (string?)e["properties"]!["end_reason"] == "first_run");
        var end = got.First(e => (string?)e["event"] == "app:session_end")["properties"]!;
        // The killed session is closed as unclean_exit under its own id; its started and last_seen
        // are five minutes apart, giving duration_s 300.
        Assert.Equal(("unclean_exit", "s-killed", 300), ((string?)end["end_reason"], (string?)end["$session_id"], (int)end["duration_s"]!));
    }

    [Fact]
    public async Task UninstallReportIsSentAndTheProgramExits()
    {
        // A fresh XDG_DATA_HOME gives the uninstall run an empty data folder; the process must
        // exit with code 0 within 5 s, and the uninstall event must already be in the capture file
        // then, since nothing waits for it afterwards.
        var root = Directory.CreateTempSubdirectory("hubtest").FullName;
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LiquidHubBackend"), "--report-uninstall");
        psi.Environment["XDG_DATA_HOME"] = root;
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(5000));
        Assert.Equal(0, p.ExitCode);
        Assert.Contains(Received(), e => (string?)e["event"] == "app:product_uninstall");
    }

    [Fact]
    public async Task BrowserXrEndTakesItsReasonFromTheRuntimeLog()
    {
        using var hub = await TestHub.StartAsync();
        Directory.CreateDirectory(Path.GetDirectoryName(Link.Core.LinkPaths.ServiceLog)!);
        // Appends a time-stamped event line to the service log, which the Hub reads for runtime
        // session events.
        void Log(string m) => File.AppendAllText(Link.Core.LinkPaths.ServiceLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} event {m}\n");
        await hub.CallAsync("analytics.track", "made:up_event", null);   // warm: the start below follows the log line at once
        Log("session.begin info app=web");
        await hub.CallAsync("analytics.track", "xr:session_start", new { app_kind = "webxr" });
        Log("session.end info app=web reason=headset_removed");
        // This call carries no end_reason; the sent event's headset_removed can only come from the
        // log line written just before it.
        await hub.CallAsync("analytics.track", "xr:session_end", new { app_kind = "webxr" });
        var end = (await WaitFor("xr:session_end")).First(e => (string?)e["event"] == "xr:session_end");
        Assert.Equal("headset_removed", (string?)end["properties"]!["end_reason"]);
    }

    [Fact]
    public void RuntimeRecordsWaitForALineStillBeingWritten()
    {
        // The first record is complete with its newline while the second stops mid-object, so Poll
        // returns only a; once the rest of the line and its newline arrive, the next Poll returns
        // only b, so the partial line is neither lost nor read twice.
        var dir = Directory.CreateTempSubdirectory("records").FullName;
        var records = new RuntimeRecords(dir, Path.Combine(dir, "state.json"));
        File.WriteAllText(Path.Combine(dir, "r.jsonl"), "{\"event\":\"a\",\"uuid\":\"1\"}\n{\"event\":\"b\",");
        Assert.Equal(["a"], records.Poll(10).Select(r => r.Event));
        File.AppendAllText(Path.Combine(dir, "r.jsonl"), "\"uuid\":\"2\"}\n");
        Assert.Equal(["b"], records.Poll(10).Select(r => r.Event));
    }

    /// <summary>
    /// Each row gives whether the window stays visible, the minutes since the last input, and the
    /// expected end_reason (null: no end).
    /// </summary>
    [Theory]
    [InlineData(true, 0, null)]        // the window in front and input now: the session goes on
    [InlineData(false, 0, "closed")]   // the window hidden and no XR: closed at the heartbeat
    [InlineData(true, 45, "idle")]     // no input for 45 minutes: idle
    public void SessionsEndAtTheHeartbeatForTheirReason(bool visible, int idleMinutes, string? reason)
    {
        var ends = new List<JsonObject>();
        // The send callback keeps only the properties of app:session_end; the idle clock returns
        // the row's minutes and the last delegate always returns 0.
        var t = new SessionTracker((name, props, _, _) => { if (name == "app:session_end") ends.Add(props); }, null,
            () => TimeSpan.FromMinutes(idleMinutes), () => 0);
        // The first Window call opens the session with the window shown; the second sets the row's
        // visibility, and a single Tick then decides.
        t.Window(true, true, "shortcut");
        t.Window(visible, visible, "shortcut");
        t.Tick();
        Assert.Equal(reason, (string?)ends.SingleOrDefault()?["end_reason"]);
        // A session that goes on keeps an Id; an ended one has none.
        Assert.Equal(reason is null, t.Id is not null);
    }
}
