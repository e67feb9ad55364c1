/*
 * Exercises the hub's health, devices and recovery services in hub processes started by TestHub.
 * Devices come from a file named by LINK_DEVICE_FILE, and the runtime script is reached over a
 * named pipe. Env sets variables both in .NET and in the C environment, because the native device
 * and opener code reads only the latter. The constructor clears the runtime override and writes an
 * empty device file, and Dispose stops any runtime and clears the variables, so one test's state
 * does not reach the next. StartRuntime launches the runtime script and polls it through Ask until
 * it answers. Pushed waits on health.changed pushes for a matching snapshot.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Link.Backend.Services;
using Xunit;

namespace Link.Tests;

/// <summary>The health page and its push, the Devices page, opening links, repair/HAGS/restart and automatic
/// runtime recovery, through the program's services over the device stand-in (LINK_DEVICE_FILE) and the
/// runtime stand-in (stubs/runtime.py).</summary>
public sealed class DevicesTests : IDisposable
{
    /// <summary>
    /// Connected glasses with no problem. G alone leaves the health at attaching, and G with D
    /// gives runtime-off.
    /// </summary>
    const string G = "usb vid=35CA pid=1101 name=\"DORVIVIA Pro\" driver=WinUSB problem=0 instance=USB\\VID_35CA&PID_1101\\0001";
    /// <summary>
    /// The glasses' display at 3840x1200 and 60 Hz. The session test expects these figures as the
    /// panel mode.
    /// </summary>
    const string D = "display name=\"DORVIVIA\" width=3840 height=1200 hz=60 adapter=\"NVIDIA GeForce RTX 4070\"";
    readonly string _dir = Directory.CreateTempSubdirectory("devicestest").FullName;
    /// <summary>
    /// Set by StartRuntime. Dispose gives it 3 s to exit after the stop request and kills it
    /// otherwise.
    /// </summary>
    Process? _runtime;

    // The device and opener stand-ins are native: they read the process's C environment, which .NET's own
    // copy does not reach.
    [System.Runtime.InteropServices.DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    [System.Runtime.InteropServices.DllImport("libc")] static extern int unsetenv(string name);

    /// <summary>
    /// A null value goes through unsetenv. Any other value goes through setenv with overwrite on,
    /// so a later call replaces an earlier one in both environments.
    /// </summary>
    static void Env(string name, string? value)
    {
        Environment.SetEnvironmentVariable(name, value);
        if (value is null) unsetenv(name); else setenv(name, value, 1);
    }

    public DevicesTests()
    {
        // Clears any manifest override left by a previous test. It also writes an empty device
        // file so each test starts with nothing plugged in.
        Env("XR_RUNTIME_JSON", null);
        Devices();
    }

    public void Dispose()
    {
        // Sent whether or not this test started a runtime. With no listener, Ask just returns
        // null.
        Ask("{\"cmd\":\"stop\"}");
        if (_runtime is { } p && !p.WaitForExit(3000)) p.Kill();
        foreach (var v in new[] { "XR_RUNTIME_JSON", "LINK_DEVICE_FILE", "LINK_OPENED_URLS" }) Env(v, null);
    }

    void Devices(params string[] lines)
    {
        // Each call rewrites the whole file and sets LINK_DEVICE_FILE again, so a later call
        // unplugs whatever its lines leave out.
        var file = Path.Combine(_dir, "devices.txt");
        File.WriteAllLines(file, lines);
        Env("LINK_DEVICE_FILE", file);
    }

    string Manifest()
    {
        var m = Path.Combine(_dir, "runtime.json");
        // The service path is the runtime script, so repair and recovery can start a runtime
        // through the manifest. The library path is the manifest file itself, which therefore
        // exists.
        File.WriteAllText(m, JsonSerializer.Serialize(new { file_format_version = "1.0.0", runtime = new {
            name = "DORVIVIA Runtime", library_path = m, version = "2.4.0", service_path = Path.Combine(TestHub.StubsDir, "runtime.py") } }));
        Env("XR_RUNTIME_JSON", m);
        return m;
    }

    /// <summary>Starts the runtime stand-in on the hub's data root and waits until it answers.</summary>
    async Task StartRuntime(string args = "")
    {
        // args is appended straight to the script path, so a non-empty value must begin with a
        // space, as in " --log ...".
        _runtime = Process.Start(new ProcessStartInfo("python3", Path.Combine(TestHub.StubsDir, "runtime.py") + args) { RedirectStandardError = true });
        // Tries up to 50 times, 100 ms apart, until a status request gets a line back. If none
        // does, it returns quietly and leaves the failure to the assertions that follow.
        for (var i = 0; i < 50 && Ask("{\"cmd\":\"status\"}") is null; i++) await Task.Delay(100);
    }

    static string? Ask(string request, NamedPipeClientStream? keep = null)
    {
        // When keep is given, the caller owns the pipe and it stays connected after the call. The
        // session test relies on this to remain a connected program. Otherwise a new pipe is made
        // here and disposed in finally.
        var pipe = keep ?? new NamedPipeClientStream(".", "dorvivia-runtime-tools");
        try
        {
            // An already connected pipe is reused, and a new one gets 300 ms to connect.
            if (!pipe.IsConnected) pipe.Connect(300);
            pipe.Write(Encoding.UTF8.GetBytes(request + "\n"));
            pipe.Flush();
            // Reads exactly one reply line, and leaveOpen keeps the reader from closing the pipe.
            // A timeout or I/O failure yields null, which callers read as no runtime answering.
            return new StreamReader(pipe, leaveOpen: true).ReadLine();
        }
        catch (Exception e) when (e is IOException or TimeoutException) { return null; }
        finally { if (keep is null) pipe.Dispose(); }
    }

    /// <summary>
    /// Tests count the "service start" lines in this log to see how often the runtime was started.
    /// </summary>
    static string ServiceLog(TestHub hub) => File.ReadAllText(Path.Combine(hub.DataRoot, "DORVIVIA", "Runtime", "logs", "service.log"));

    /// <summary>Waits for a pushed health snapshot that satisfies <paramref name="ok"/>.</summary>
    static async Task<HealthService.HealthSnapshot> Pushed(TestHub hub, Func<HealthService.HealthSnapshot, bool> ok, int timeoutMs = 20000)
    {
        // One deadline covers the whole search. Non-matching snapshots are skipped, and each wait
        // gets only the time left (at least 1 ms), so timeoutMs bounds the total rather than each
        // push.
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
            var s = (await hub.WaitNotificationAsync("health.changed", Math.Max(left, 1))).Deserialize<HealthService.HealthSnapshot>(Link.Backend.HubServer.JsonOptions)!;
            if (ok(s)) return s;
        }
    }

    [Fact]
    public async Task Health_IsPushedOnPlugAndUnplug_AndKeepsItsHistory()
    {
        using var hub = await TestHub.StartAsync();
        // The first push reports no glasses because the device file is empty. Plugging in gives
        // runtime-off as a warning, unplugging returns to no-glasses, and the history keeps all
        // three in order.
        await Pushed(hub, s => s.State.Code == "no-glasses");
        Devices(G, D);
        var on = await Pushed(hub, s => s.Glasses is not null);
        Assert.Equal(("runtime-off", "warning", "DORVIVIA Pro", "3dof-native", true), (on.State.Code, on.State.Level, on.Glasses!.ModelName, on.Glasses.Tracking, on.Glasses.Supported));
        Devices();
        await Pushed(hub, s => s.State.Code == "no-glasses" && s.Glasses is null);
        var history = (await hub.CallAsync<HealthService.HealthStateDto[]>("health.history")).Select(h => h.Code).ToList();
        Assert.Equal(new[] { "no-glasses", "runtime-off", "no-glasses" }, history);
        Assert.Equal("no-glasses", (await hub.CallAsync<HealthService.HealthSnapshot>("health.get")).State.Code);
    }

    [Fact]
    public async Task HealthTexts_FollowTheLanguage()
    {
        using var hub = await TestHub.StartAsync();
        // The language is offered before it is set. The next push carries the new short text, yet
        // the history still has a single entry: only the texts changed, not the state.
        await hub.CallAsync("i18n.offer", new object[] { new[] { "zh-CN", "en" } });
        await hub.CallAsync("i18n.setLanguage", "zh-CN");
        Assert.Equal("未连接眼镜", (await Pushed(hub, s => s.State.Short != "No glasses")).State.Short);
        Assert.Single(await hub.CallAsync<HealthService.HealthStateDto[]>("health.history"));
    }

    [Theory]
    [InlineData("no-glasses")]
    [InlineData("no-glasses", "usb vid=35CA pid=1101 driver=WinUSB present=0")]
    [InlineData("no-glasses", "usb vid=35CA pid=1101 driver=WinUSB instance=USB\\VID_35CA&PID_1101&MI_00\\7")]
    [InlineData("no-glasses", "usb vid=35CA pid=9999 driver=WinUSB", D)]
    [InlineData("driver-missing", "usb vid=35CA pid=1101 name=\"DORVIVIA Pro\"", D)]
    [InlineData("driver-missing", "usb vid=35CA pid=1101 driver=WinUSB problem=28", D)]
    [InlineData("device-error", "usb vid=35CA pid=1101 driver=WinUSB problem=43", D)]
    [InlineData("attaching", G)]
    [InlineData("runtime-off", G, D)]
    public async Task HealthRules_PickOneStateByPrecedence(string code, params string[] lines)
    {
        // Each row leads to exactly one state. Glasses marked not present, an MI_00 instance or
        // another product id count as no glasses. No driver or problem 28 gives driver-missing,
        // problem 43 gives device-error with "43" as its argument, and glasses with no display
        // give attaching.
        Devices(lines);
        using var hub = await TestHub.StartAsync();
        var s = await hub.CallAsync<HealthService.HealthSnapshot>("health.refresh");
        Assert.Equal(code, s.State.Code);
        // The message must be resolved text, not a bare key beginning with "health.".
        Assert.False(string.IsNullOrEmpty(s.State.Message) || s.State.Message.StartsWith("health."));
        if (code == "device-error") Assert.Equal(new[] { "43" }, s.State.Args);
    }

    [Theory]
    [InlineData("Intel(R) Arc(TM) Graphics")]
    [InlineData("AMD Radeon(TM) 780M")]
    public async Task Health_TellsOfTheIntegratedPort_WhenTheDiscreteGpuHasPorts(string integrated)
    {
        // The glasses' display hangs off the integrated adapter while a monitor uses the discrete
        // one. The snapshot then names both adapters in IntegratedPort.
        Devices(G, D.Replace("NVIDIA GeForce RTX 4070", integrated), "display name=\"DELL\" width=2560 height=1440 hz=60 adapter=\"NVIDIA GeForce RTX 4070\"");
        using var hub = await TestHub.StartAsync();
        var s = await hub.CallAsync<HealthService.HealthSnapshot>("health.refresh");
        Assert.Equal(new HealthService.IntegratedPortDto(integrated, "NVIDIA GeForce RTX 4070"), s.IntegratedPort);
    }

    [Fact]
    public async Task Session_PushesHealth_ListsClients_AndTo2dOnlyWhenPromised()
    {
        // "head mounted=1" makes the snapshot report HeadMounted as true once a session runs.
        Devices(G, D, "head mounted=1");
        using var hub = await TestHub.StartAsync();
        await StartRuntime();
        Assert.Equal("ready", (await Pushed(hub, s => s.State.Code.StartsWith("ready"))).State.Code);
        // While the state is ready with no program in XR, the 2D request answers false.
        Assert.False(await hub.CallAsync<bool>("health.requestTo2d"));

        using (var app = new NamedPipeClientStream(".", "dorvivia-runtime-tools"))
        {
            // The passed pipe stays connected, so the program counts as connected until the using
            // block disposes the pipe.
            Ask("{\"cmd\":\"connect\",\"app\":\"Beat Saber\",\"pid\":4242}", app);
            var xr = await Pushed(hub, s => s.State.Code == "app-in-xr");
            Assert.Equal((true, true, true, "Beat Saber"), (xr.SessionActive, xr.DirectMode, xr.HeadMounted, xr.ActiveApp));
            Assert.Equal((3840, 1200, 60), (xr.PanelMode!.Width, xr.PanelMode.Height, xr.PanelMode.Hz));
            var c = Assert.Single(await hub.CallAsync<Link.Core.Health.RuntimeClient[]>("health.clients"));
            Assert.Equal(("Beat Saber", 4242, true), (c.Name, c.Pid, c.Foreground));
        }
        // Once the program's pipe closes, the state becomes fallback-2d with a time set for it.
        // Only then does the 2D request answer true, move to switching and log a display.extended
        // event with reason=request.
        var idle = await Pushed(hub, s => s.State.Code == "fallback-2d");
        Assert.NotNull(idle.FallbackTo2dAt);
        Assert.True(await hub.CallAsync<bool>("health.requestTo2d"));
        Assert.Equal("switching", (await hub.CallAsync<HealthService.HealthSnapshot>("health.get")).State.Code);
        Assert.Contains("event display.extended info reason=request", ServiceLog(hub));
    }

    [Fact]
    public async Task DevicesPoll_AndComputer_DescribeWhatThePcSees()
    {
        using var hub = await TestHub.StartAsync();
        // With no devices and no service log, every computer line is a dash and the poll is not
        // connected.
        Assert.Equal(new DevicesService.ComputerInfo("—", "—", "—", "—"), await hub.CallAsync<DevicesService.ComputerInfo>("devices.computer"));
        Assert.False((await hub.CallAsync<DevicesService.DevicesPoll>("devices.poll")).Connected);

        var log = Path.Combine(hub.DataRoot, "DORVIVIA", "Runtime", "logs", "service.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // A firmware line stamped now. The poll later reports the raw version and its display
        // form: 01.02.0300_77 is shown as 1.2.300.
        File.WriteAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " glasses pid=0x1101 firmware=01.02.0300_77\n");
        Devices(G);
        var pc = await hub.CallAsync<DevicesService.ComputerInfo>("devices.computer");
        // With glasses but no display, the USB and driver lines fill in and the adapter line stays
        // a dash, yet the display line is no longer a dash.
        Assert.Equal(("VID 35CA · PID 1101", "WinUSB", "—"), (pc.UsbLine, pc.DriverLine, pc.AdapterLine));
        Assert.NotEqual("—", pc.DisplayLine);

        Devices(G, D);
        var poll = await hub.CallAsync<DevicesService.DevicesPoll>("devices.poll");
        Assert.Equal((true, "01.02.0300_77", "1.2.300", 3840, 60), (poll.Connected, poll.Firmware!.Version, poll.Firmware.Display, poll.Display!.Width, poll.Display.Hz));
        pc = await hub.CallAsync<DevicesService.ComputerInfo>("devices.computer");
        Assert.Equal(("NVIDIA GeForce RTX 4070", true), (pc.AdapterLine, pc.DisplayLine.Contains("3840")));
    }

    [Fact]
    public async Task Links_GoToTheShellFirst_ThenToTheSystemOpener()
    {
        var opened = Path.Combine(_dir, "opened.txt");
        // Names the file in which the native opener records each URL it opens, one per line.
        Env("LINK_OPENED_URLS", opened);
        using var hub = await TestHub.StartAsync();
        await hub.CallAsync("app.openUrl", "https://example.com/a b");
        await hub.CallAsync("devices.openFirmwarePage");
        // The firmware page went to the shell ask, and the file holds only the first URL. Once
        // OnAsk answers false, the firmware page lands in the file too, as its last line.
        Assert.Contains(hub.Asks, a => a.Method == "shell.openInBrowser" && a.Params.GetProperty("url").GetString()!.EndsWith("/firmware/update"));
        Assert.Equal(new[] { "https://example.com/a b" }, File.ReadAllLines(opened));
        hub.OnAsk = (_, _) => false;
        await hub.CallAsync("devices.openFirmwarePage");
        Assert.EndsWith("/firmware/update", File.ReadAllLines(opened).Last());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Repair_OnlyInDevMode_BringsTheRuntimeBack(bool dev)
    {
        Devices(G, D);
        Manifest();
        // A runtime is already running when repair is called. Only with --dev does repair restart
        // it, giving two service starts and a devices.repairing push. Either way the runtime
        // answers status afterwards.
        using var hub = await TestHub.StartAsync(dev ? new[] { "--dev" } : null);
        await StartRuntime();
        var s = await hub.CallAsync<HealthService.HealthSnapshot>("devices.repair");
        var starts = ServiceLog(hub).Split("service start").Length - 1;
        Assert.Equal(dev ? 2 : 1, starts);
        Assert.Equal(dev, hub.Notifications.Any(n => n.Method == "devices.repairing"));
        Assert.NotNull(Ask("{\"cmd\":\"status\"}"));
        if (dev) Assert.StartsWith("ready", s.State.Code);
    }

    [Theory]
    [InlineData("devices.turnOffHags")]
    [InlineData("devices.restartWindows")]
    public async Task HagsAndRestart_AnswerTheirFailureHere(string method)
    {
        // Neither action can succeed here, and each must answer with Ok false and a message.
        using var hub = await TestHub.StartAsync();
        var r = await hub.CallAsync<DevicesService.TurnOffHagsResult>(method);
        Assert.False(r.Ok);
        Assert.NotEmpty(r.Message);
        Assert.DoesNotContain("Object reference", r.Message);   // a failure result, not an exception's text
    }

    [Fact]
    public async Task Recovery_BringsACrashedRuntimeBack()
    {
        Devices(G, D);
        Manifest();
        using var hub = await TestHub.StartAsync();
        await StartRuntime();
        await Pushed(hub, s => s.State.Code.StartsWith("ready"));
        // Past the runtime keeper's first look (2 s after the start), so the recovery is what brings it back.
        await Task.Delay(3000);
        // The crash drops the state to reconnecting. Recovery then starts the runtime again
        // through the manifest's service, which gives a second start in the log and a recovery
        // note in hub.log, within 40 s.
        Ask("{\"cmd\":\"crash\"}");
        await Pushed(hub, s => s.State.Code == "reconnecting");
        await Pushed(hub, s => s.State.Code.StartsWith("ready"), 40000);
        Assert.Equal(2, ServiceLog(hub).Split("service start").Length - 1);
        Assert.Contains("bringing it back", File.ReadAllText(Path.Combine(hub.DataRoot, "DORVIVIA", "Liquid", "Logs", "hub.log")));
    }

    [Fact]
    public async Task Recovery_LeavesARuntimeThatAnswersAlone()
    {
        Devices(G, D);
        Manifest();
        // The last run ended uncleanly: its service log ends on its start.
        var root = Directory.CreateTempSubdirectory("hubtest").FullName;
        var log = Path.Combine(root, "DORVIVIA", "Runtime", "logs", "service.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // A start line a minute old with nothing after it, which the hub answers with
        // reconnecting.
        File.WriteAllText(log, DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss.fff") + " service start version=2.4.0\n");
        using var hub = await TestHub.StartAsync(dataRoot: root);
        while ((await hub.CallAsync<HealthService.HealthSnapshot>("health.get")).State.Code != "reconnecting") await Task.Delay(50);
        // Up again before the keeper's first look, just after a measurement and with no word in that log (as
        // after a keeper's start the health has not seen): the health's own next look comes 3 s later, after
        // the recovery's first wait of 2 s.
        await hub.CallAsync("health.refresh");
        // This runtime logs to another file, so the hub's service log gets no word of its start.
        await StartRuntime(" --log " + Path.Combine(_dir, "other.log"));
        await Pushed(hub, s => s.State.Code.StartsWith("ready"));
        // Past the recovery's first wait, the runtime started here must still be running, and
        // hub.log must hold no recovery entry.
        await Task.Delay(2000);
        Assert.False(_runtime!.HasExited);
        Assert.DoesNotContain("[recovery]", File.ReadAllText(Path.Combine(root, "DORVIVIA", "Liquid", "Logs", "hub.log")));
    }
}
