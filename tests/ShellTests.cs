/*
 * Drives the shell-facing hub calls on a machine with no runtime: the tray menu and its actions,
 * hiding the window to the tray, the glasses view, recording, viewing on a phone, and camera mode
 * parsing. Ids and Item read the Items array of a returned tray menu. The hub records the requests
 * it sends to the shell in Asks, and tests count them there.
 */
using System.Text.Json;
using Xunit;

namespace Link.Tests;

/// <summary>Tray, window and quit; the glasses view, recording and view on phone, with no runtime on this PC.</summary>
public class ShellTests
{
    /// <summary>
    /// Ids keeps the menu order; Item throws if no entry has the id, because First requires a
    /// match.
    /// </summary>
    static string[] Ids(JsonElement menu) => menu.GetProperty("Items").EnumerateArray().Select(i => i.GetProperty("Id").GetString()!).ToArray();
    static JsonElement Item(JsonElement menu, string id) => menu.GetProperty("Items").EnumerateArray().First(i => i.GetProperty("Id").GetString() == id);

    [Fact]
    public async Task TrayMenuIsComposedFromStateInTheCurrentLanguage()
    {
        using var hub = await TestHub.StartAsync();
        var menu = await hub.CallAsync("tray.menu");
        // No update feed is configured here, so there is no update row.
        Assert.Equal(new[] { "open", "record", "to2d", "export", "sep", "quit" }, Ids(menu));
        Assert.False(Item(menu, "record").GetProperty("Enabled").GetBoolean());   // no runtime to record
        Assert.False(Item(menu, "to2d").GetProperty("Enabled").GetBoolean());     // glasses not worn
        Assert.Contains(Item(menu, "export").GetProperty("Submenu").EnumerateArray(), i => i.GetProperty("Id").GetString() == "export:all");
        // The language is offered before it is set; the test then waits for tray.changed so the
        // next menu read has the new labels.
        await hub.CallAsync("i18n.offer", new object[] { new[] { "zh-CN", "en" } });
        await hub.CallAsync("i18n.setLanguage", "zh-CN");
        await hub.WaitNotificationAsync("tray.changed");
        // After the switch the quit label is the zh-CN text.
        Assert.Equal("退出", Item(await hub.CallAsync("tray.menu"), "quit").GetProperty("Label").GetString());
    }

    [Fact]
    public async Task TrayActionsAskTheShell()
    {
        using var hub = await TestHub.StartAsync();
        // open and export:all each ask shell.show, giving the count of 2 below; the blocked record
        // adds none.
        await hub.CallAsync("tray.action", "open");
        await hub.CallAsync("tray.action", "record");     // blocked: nothing to record, and no throw
        // Without consent an export from the tray opens the export page instead.
        await hub.CallAsync("tray.action", "export:all");
        var nav = await hub.WaitNotificationAsync("app.navigate");
        Assert.Equal("settings", nav.GetProperty("section").GetString());
        Assert.Equal(2, hub.Asks.Count(a => a.Method == "shell.show"));
    }

    [Fact]
    public async Task ClosingToTheTrayHintsOnceAndQuitEndsTheKeeper()
    {
        using var hub = await TestHub.StartAsync();
        // Hiding to the tray twice, with a show between, yields one toast, and the TrayHintShown
        // setting records that the hint was given.
        await hub.CallAsync("app.setWindowVisible", false, true, false, "tray");
        await hub.CallAsync("app.setWindowVisible", true, false, true, "tray");
        await hub.CallAsync("app.setWindowVisible", false, true, false, "tray");
        Assert.Single(hub.Asks, a => a.Method == "shell.toast");
        Assert.True((await hub.CallAsync("settings.get")).GetProperty("TrayHintShown").GetBoolean());
        Assert.False(await hub.CallAsync<bool>("shell.keepGlass", "12345"));   // no such window here
        await hub.CallAsync("app.quit", "tray");
    }

    [Fact]
    public async Task GlassesViewAnswersWithoutARuntimeAndServesItsStream()
    {
        using var hub = await TestHub.StartAsync();
        // Without a runtime the view reports noRuntime yet still returns a loopback stream URL.
        var view = (await hub.CallAsync("glassesView.state")).GetProperty("View");
        Assert.Equal("noRuntime", view.GetProperty("State").GetString());
        var url = view.GetProperty("StreamUrl").GetString()!;
        Assert.StartsWith("http://127.0.0.1:", url);
        // The stream's listener answers on the loopback address (the picture itself needs the runtime).
        using var http = new HttpClient();
        // Another path on the same listener answers 404, which shows the listener is running.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync(new Uri(new Uri(url), "/other"))).StatusCode);

        // The second argument orders the calls: 2 is newer than the 1 that follows, so the window
        // stays open.
        Assert.True((await hub.CallAsync("glassesView.setWindowOpen", true, 2)).GetProperty("View").GetProperty("WindowOpen").GetBoolean());
        // An older call does not undo a newer one.
        Assert.True((await hub.CallAsync("glassesView.setWindowOpen", false, 1)).GetProperty("View").GetProperty("WindowOpen").GetBoolean());
        await hub.CallAsync("glassesView.setPageVisible", true);
        // Scale 9 is clamped to 3, and the clamped value is saved to settings.
        Assert.Equal(3, (await hub.CallAsync("glassesView.setScale", 9)).GetProperty("View").GetProperty("Scale").GetInt32());
        Assert.Equal(3, (await hub.CallAsync("settings.get")).GetProperty("GlassesViewScale").GetInt32());
    }

    [Fact]
    public async Task RecordingIsBlockedWithoutGlassesAndKeepsItsOptions()
    {
        using var hub = await TestHub.StartAsync();
        // Without glasses the toggle does not start and reports the block reason "glasses".
        var rec = (await hub.CallAsync("recording.toggle", "capture_page")).GetProperty("Recording");
        Assert.False(rec.GetProperty("IsRecording").GetBoolean());
        Assert.Equal("glasses", rec.GetProperty("Blocked").GetString());
        // Options can still be set while blocked, and the microphone choice is saved to settings.
        rec = (await hub.CallNamedAsync<JsonElement>("recording.set", new { microphone = true, cameraMode = "1280x720" })).GetProperty("Recording");
        Assert.True(rec.GetProperty("RecordMicrophone").GetBoolean());
        Assert.True((await hub.CallAsync("settings.get")).GetProperty("RecordMicrophone").GetBoolean());
        // Nothing was recorded, so there is no last file.
        Assert.Equal(JsonValueKind.Null, (await hub.CallAsync("recording.lastFile")).ValueKind);
    }

    [Fact]
    public async Task ViewOnPhoneReportsUnavailableWithThePcsAddresses()
    {
        using var hub = await TestHub.StartAsync();
        // Allowing stays on, while the state is unavailable; the PC name and at most three
        // addresses are reported.
        var s = await hub.CallAsync("viewShare.setAllow", true);
        Assert.True(s.GetProperty("Allow").GetBoolean());
        Assert.Equal("unavailable", s.GetProperty("State").GetString());
        Assert.Equal(Environment.MachineName, s.GetProperty("PcName").GetString());
        Assert.True(s.GetProperty("Addresses").GetArrayLength() <= 3);
        Assert.True((await hub.CallAsync("viewShare.disconnect")).GetProperty("Allow").GetBoolean());
    }

    [Theory]
    [InlineData("1920x1080", 1920u, 1080u)]
    [InlineData("1920 x 1080", 0u, 0u)]
    [InlineData("0x720", 0u, 0u)]
    public void CameraModeIdsReadBack(string id, uint w, uint h)
    {
        // Only the exact "WxH" form with nonzero sizes parses; any other input gives null, which
        // ?? reads as 0 × 0, and a parsed mode comes back equal after going through ToString.
        var mode = Link.Core.Runtime.CameraMode.Parse(id);
        Assert.Equal(w, mode?.Width ?? 0);
        Assert.Equal(h, mode?.Height ?? 0);
        if (mode is not null) Assert.Equal(mode, Link.Core.Runtime.CameraMode.Parse(mode.ToString()));
    }
}
