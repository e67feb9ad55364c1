/*
 * Runs the backend as its own process against a temporary folder that holds a device file and an
 * OpenXR runtime manifest, then drives it over hub calls and checks the answers. Each test writes
 * the device lines and, where needed, the manifest before Start, which passes both paths to the
 * child through LINK_DEVICE_FILE and XR_RUNTIME_JSON. Later rewrites of those files show up only
 * after the hub reads them again, through a snapshot refresh, health.refresh or a checks.fix call.
 * Statuses turns a checks.runSome answer into id=status pairs so one string comparison covers
 * several checks. StopRuntime ends any runtime the hub started so it does not outlive the test.
 */
using System.Diagnostics;
using System.Text.Json;
using Link.Backend.Services;
using Xunit;

namespace Link.Tests;

/// <summary>The OpenXR runtime list and switching, the adapter one-shots and both check pages, through the
/// program itself (its own process, so the native device stand-ins see the device file) over the stand-ins.</summary>
public sealed class ChecksTests
{
    /// <summary>
    /// A device-file line for connected glasses with no reported problem. Tests derive variants
    /// from it with Replace, for example turning problem=0 into problem=43.
    /// </summary>
    const string Glasses = "usb vid=35CA pid=1101 name=\"DORVIVIA Pro\" driver=WinUSB problem=0 instance=USB\\VID_35CA&PID_1101\\0001";
    /// <summary>
    /// The glasses' panel at 3840x1200 and 60 Hz. With it, the devices page expects glasses.display
    /// to pass.
    /// </summary>
    const string Display = "display name=\"DORVIVIA\" width=3840 height=1200 hz=60 adapter=\"NVIDIA GeForce RTX 4070\"";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test's device file and manifest live in a
    /// folder of their own.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("checkstest").FullName;
    string DeviceFile => Path.Combine(_dir, "devices.txt");
    string Manifest => Path.Combine(_dir, "runtime.json");

    /// <summary>Plugs in (or out) the PC's devices, as the device stand-in reads them.</summary>
    void Devices(params string[] lines) => File.WriteAllLines(DeviceFile, lines);

    /// <summary>Writes the runtime manifest the hub is pointed at through the OpenXR loader's override.</summary>
    void Runtime(string name, bool library = true, bool service = false)
    {
        // The manifest always names this library path. The file itself is written only when
        // library is true, so a test can have a manifest whose library is missing.
        var lib = Path.Combine(_dir, "runtime.so");
        if (library) File.WriteAllText(lib, "");
        var runtime = new Dictionary<string, string> { ["name"] = name, ["library_path"] = lib, ["version"] = "1.2.3" };
        // Only with a service path can devices.fix start a runtime through the manifest. Without
        // one, runtime.installed names the missing library in its detail.
        if (service) runtime["service_path"] = Path.Combine(TestHub.StubsDir, "runtime.py");
        // Serializing an anonymous object keeps the snake_case property names exactly as written:
        // a file_format_version and a runtime object.
        File.WriteAllText(Manifest, JsonSerializer.Serialize(new { file_format_version = "1.0.0", runtime }));
    }

    Task<TestHub> Start(params string[] devices)
    {
        // Written before the process starts, so the child sees these devices from the start.
        // Calling with no lines writes an empty file, meaning nothing is plugged in.
        Devices(devices);
        return TestHub.StartProcessAsync(env: new Dictionary<string, string?> { ["LINK_DEVICE_FILE"] = DeviceFile, ["XR_RUNTIME_JSON"] = Manifest });
    }

    /// <summary>
    /// Ids the hub does not know are dropped from the answer. Asking for glasses.usb and no.such
    /// yields just "glasses.usb=fail".
    /// </summary>
    static async Task<string> Statuses(TestHub hub, params string[] ids) => string.Join(" ",
        (await hub.CallAsync<DevicesService.CheckDto[]>("checks.runSome", new object[] { ids })).Select(c => c.Id + "=" + c.Status));

    /// <summary>Asks the runtime stand-in to stop, over its tool pipe, until the pipe is gone.</summary>
    static void StopRuntime()
    {
        // Makes up to 20 rounds, a quarter second apart. Each round connects, sends a stop line
        // and waits for one byte back. Once connecting times out or the pipe breaks, the runtime
        // is taken as gone and the method returns.
        for (var i = 0; i < 20; i++)
        {
            try
            {
                using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "dorvivia-runtime-tools");
                pipe.Connect(500);
                pipe.Write("{\"cmd\":\"stop\"}\n"u8);
                // Blocks until the runtime answers or closes the pipe, so the next round starts
                // only after the stop was handled.
                pipe.ReadByte();
            }
            catch (Exception e) when (e is TimeoutException or IOException) { return; }
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// With the brand manifest as the loader override, the snapshot reports it as both the active
    /// manifest and the brand manifest. After the file is rewritten for another runtime, only a
    /// snapshot asked with true reads it again.
    /// </summary>
    [Fact]
    public async Task RuntimeSnapshot_FindsTheBrandRuntimeFromItsManifest_AndRereadsOnlyOnRefresh()
    {
        Runtime("DORVIVIA Runtime");
        using var hub = await Start();
        var s = await hub.CallAsync<AppService.RuntimeSnapshotDto>("runtime.snapshot", true);
        Assert.Equal((Manifest, Manifest, true), (s.ActiveManifestPath, s.VitureManifestPath, s.VitureIsActive));
        var r = Assert.Single(s.Runtimes);
        Assert.Equal(("Dorvivia", "DORVIVIA Runtime", "1.2.3", true, false, true, true),
            (r.Vendor, r.DisplayName, r.Version, r.IsActive, r.IsRegistered, r.ManifestExists, r.ServiceExists));

        Runtime("SteamVR");
        // With false, the cached answer still names the brand manifest, though the file now
        // describes another runtime.
        Assert.Equal(Manifest, (await hub.CallAsync<AppService.RuntimeSnapshotDto>("runtime.snapshot", false)).VitureManifestPath);
        s = await hub.CallAsync<AppService.RuntimeSnapshotDto>("runtime.snapshot", true);
        // The reread finds no brand manifest, and the single runtime listed now has the other
        // vendor.
        Assert.Equal((Manifest, null, false), (s.ActiveManifestPath, s.VitureManifestPath, s.VitureIsActive));
        Assert.Equal("SteamVR", Assert.Single(s.Runtimes).Vendor);
    }

    /// <summary>
    /// Switching the active runtime and restoring it both fail here. Each must come back as a
    /// result with Ok false and a message. For a path that does not exist, the message names the
    /// missing file.
    /// </summary>
    [Fact]
    public async Task SetActiveAndRestore_AnswerWithTheirFailure_WhereTheRegistrationCantBeWritten()
    {
        Runtime("DORVIVIA Runtime");
        using var hub = await Start();
        var set = await hub.CallAsync<AppService.SwitchResult>("runtime.setActive", Manifest);
        Assert.False(set.Ok);
        Assert.Contains("OpenXR", set.Message);
        var bad = await hub.CallAsync<AppService.SwitchResult>("runtime.setActive", Path.Combine(_dir, "none.json"));
        Assert.False(bad.Ok);
        Assert.Contains("none.json", bad.Message);
        var restore = await hub.CallAsync<AppService.SwitchResult>("runtime.restore");
        Assert.False(restore.Ok);
        Assert.NotEmpty(restore.Message);
    }

    /// <summary>
    /// Each switch makes the backend print to standard output and exit with code 0. The list marks
    /// the display of the glasses and ends with the adapter driving them, which is the integrated
    /// one here.
    /// </summary>
    [Theory]
    [InlineData("--xr-adapter", "Intel(R) UHD Graphics 770")]
    [InlineData("--xr-adapter-list", "\\\\.\\DISPLAY1  NVIDIA GeForce RTX 4070  (discrete, primary)\n    DELL U2720Q\n" +
        "\\\\.\\DISPLAY2  Intel(R) UHD Graphics 770  (integrated)\n    DORVIVIA  [glasses]\nXR adapter: Intel(R) UHD Graphics 770\n")]
    public void AdapterOneShots_PrintOnStdoutAndExit(string arg, string expected)
    {
        // A desk monitor sits on the discrete adapter and the glasses on the integrated one, so
        // the integrated adapter is the one reported for XR.
        Devices(Glasses, "display name=\"DELL U2720Q\" width=3840 height=2160 hz=60 adapter=\"NVIDIA GeForce RTX 4070\"",
            "display name=\"DORVIVIA\" width=1920 height=1200 hz=60 adapter=\"Intel(R) UHD Graphics 770\"");
        // Started directly rather than through TestHub, so only LINK_DEVICE_FILE is set and the
        // output can be read whole.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LiquidHubBackend"), arg) { RedirectStandardOutput = true };
        psi.Environment["LINK_DEVICE_FILE"] = DeviceFile;
        using var p = Process.Start(psi)!;
        // Reading to the end before waiting avoids blocking on a full output pipe. The 20 s wait
        // then only bounds the exit.
        Assert.Equal(expected, p.StandardOutput.ReadToEnd());
        Assert.True(p.WaitForExit(20000));
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public async Task DevicesChecks_ShowTheEndUserChecks_AndLeaveTheDisplayOutWhileTheGlassesAreAway()
    {
        using var hub = await Start(Glasses, Display);
        var present = await hub.CallAsync<DevicesService.CheckDto[]>("devices.checks");
        // The devices page lists only the end-user checks, in this order.
        Assert.Equal("glasses.usb glasses.display runtime.installed runtime.active runtime.running",
            string.Join(" ", present.Select(c => c.Id)));
        // Index 1 is glasses.display and index 2 is runtime.installed, whose settings section is
        // "about".
        Assert.Equal(("pass", "about"), (present[1].Status, present[2].SettingsSection));

        // The emptied device file is seen only after health.refresh. With the glasses away, the
        // display check is left out, so runtime.installed moves up to second place.
        Devices();
        await hub.CallAsync("health.refresh");
        var away = await hub.CallAsync<DevicesService.CheckDto[]>("devices.checks");
        Assert.Equal("glasses.usb=fail runtime.installed=fail", string.Join(" ", away.Take(2).Select(c => c.Id + "=" + c.Status)));
    }

    [Fact]
    public async Task DevicesFix_StartsTheRuntimeThroughItsManifest_AndRechecks()
    {
        // The manifest names a service, so devices.fix for runtime.running can start the runtime
        // through it. The finally block stops that runtime even when the assertion fails.
        Runtime("DORVIVIA Runtime", service: true);
        using var hub = await Start(Glasses, Display);
        try
        {
            var after = await hub.CallAsync<DevicesService.CheckDto[]>("devices.fix", "runtime.running");
            Assert.Equal("pass", after.Single(c => c.Id == "runtime.running").Status);
        }
        finally { StopRuntime(); }
    }

    [Fact]
    public async Task ChecksPage_ListsRunsAllWithPushes_RunsSome_AndFixes()
    {
        using var hub = await Start();
        var list = await hub.CallAsync<DiagService.CheckInfo[]>("checks.list");
        Assert.Contains(list, c => c.Id == "glasses.display" && c.ForEndUsers);
        Assert.Contains(list, c => c.Id == "benchmark" && !c.ForEndUsers && c.SettingsSection == "programs");

        // runAll answers with a result for every listed check. It also pushes one checks.result
        // per check, in list order, and the loop below reads them back in that order.
        var run = await hub.CallAsync<DiagService.CheckRun>("checks.runAll");
        Assert.Equal(list.Select(c => c.Id).Order(), run.Results.Keys.Order());
        // With no devices, glasses.usb fails, so AllClear is false and Fails must equal the number
        // of fail results.
        Assert.Equal((false, run.Results.Values.Count(r => r.Status == "fail")), (run.AllClear, run.Fails));
        foreach (var c in list) Assert.Equal(c.Id, (await hub.WaitNotificationAsync("checks.result")).GetProperty("Id").GetString());

        Assert.Equal("glasses.usb=fail", await Statuses(hub, "glasses.usb", "no.such"));
        // checks.fix on glasses.usb returns the rechecked result, still fail here. An unknown id
        // returns null.
        var usb = await hub.CallAsync<DevicesService.CheckDto?>("checks.fix", "glasses.usb");
        Assert.Equal("fail", usb!.Status);
        Assert.Null(await hub.CallAsync<DevicesService.CheckDto?>("checks.fix", "no.such"));
    }

    [Theory]
    [InlineData(false, 0, null, "glasses.usb=fail glasses.display=skip")]
    [InlineData(true, 43, "width=3840 height=1200 hz=60", "glasses.usb=fail glasses.display=pass")]
    [InlineData(true, 0, null, "glasses.usb=pass glasses.display=fail")]
    [InlineData(true, 0, "width=1920 height=1080 hz=60", "glasses.usb=pass glasses.display=warn")]
    [InlineData(true, 0, "width=1920 height=1200 hz=30", "glasses.usb=pass glasses.display=warn")]
    [InlineData(true, 0, "width=1920 height=1200 hz=90", "glasses.usb=pass glasses.display=pass")]
    public async Task GlassesChecks_ReadTheUsbDeviceAndItsDisplay(bool glasses, int problem, string? mode, string expected)
    {
        // Without glasses the first line is empty, and with no mode the display line is empty too.
        // With no glasses the display check is skipped. Problem 43 fails the USB check while the
        // display passes. Glasses with no display fail the display check. Height 1080 or 30 Hz
        // gives warn, while 1200 at 60 or 90 Hz passes.
        using var hub = await Start(glasses ? Glasses.Replace("problem=0", "problem=" + problem) : "",
            mode is null ? "" : $"display name=\"DORVIVIA\" {mode} adapter=\"NVIDIA GeForce RTX 4070\"");
        Assert.Equal(expected, await Statuses(hub, "glasses.usb", "glasses.display"));
    }

    [Theory]
    [InlineData(null, true, "runtime.installed=fail runtime.active=skip runtime.running=skip")]
    [InlineData("DORVIVIA Runtime", true, "runtime.installed=pass runtime.active=pass runtime.running=fail")]
    [InlineData("DORVIVIA Runtime", false, "runtime.installed=fail runtime.active=pass runtime.running=fail")]
    [InlineData("Monado", true, "runtime.installed=fail runtime.active=skip runtime.running=skip")]
    public async Task RuntimeChecks_FollowTheManifests(string? runtime, bool library, string expected)
    {
        // With no runtime name no manifest is written, so XR_RUNTIME_JSON names a missing file. A
        // manifest for another runtime also fails runtime.installed and skips the other two
        // checks. The brand runtime without its library still counts as active.
        if (runtime is not null) Runtime(runtime, library);
        using var hub = await Start();
        Assert.Equal(expected, await Statuses(hub, "runtime.installed", "runtime.active", "runtime.running"));
    }

    [Fact]
    public async Task RuntimeInstalled_NamesTheMissingLibrary_WhenTheManifestNamesNoService()
    {
        Runtime("DORVIVIA Runtime", library: false);
        using var hub = await Start();
        // The manifest has no library file and no service path, so the detail must contain the
        // library path that is missing.
        var c = (await hub.CallAsync<DevicesService.CheckDto[]>("checks.runSome", new object[] { new[] { "runtime.installed" } })).Single();
        Assert.Contains(Path.Combine(_dir, "runtime.so"), c.Detail);
    }

    [Fact]
    public async Task RuntimeInstalledFix_ReadsTheRegistrationAgain()
    {
        using var hub = await Start();
        // This fails first because no manifest exists. checks.fix reads the registration again, so
        // the manifest written next makes it pass without restarting the hub.
        Assert.Equal("runtime.installed=fail", await Statuses(hub, "runtime.installed"));
        Runtime("DORVIVIA Runtime");
        Assert.Equal("pass", (await hub.CallAsync<DevicesService.CheckDto?>("checks.fix", "runtime.installed"))!.Status);
    }
}
