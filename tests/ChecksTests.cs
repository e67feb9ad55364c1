using System.Diagnostics;
using Link.Backend.Services;
using Xunit;

namespace Link.Tests;

/// <summary>The OpenXR runtime list and switching, the adapter one-shots and both check pages, through the
/// program's own services over the device and runtime stand-ins.</summary>
public sealed class ChecksTests : IDisposable
{
    const string Glasses = "usb vid=35CA pid=1101 name=\"VITURE Pro\" driver=WinUSB problem=0 instance=USB\\VID_35CA&PID_1101\\0001";
    const string Display = "display name=\"VITURE\" width=3840 height=1200 hz=60 adapter=\"NVIDIA GeForce RTX 4070\"";
    readonly string _dir = Directory.CreateTempSubdirectory("checkstest").FullName;

    public ChecksTests()
    {
        Environment.SetEnvironmentVariable("XR_RUNTIME_JSON", null);
        Devices();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XR_RUNTIME_JSON", null);
        Environment.SetEnvironmentVariable("LINK_DEVICE_FILE", null);
    }

    /// <summary>The PC's devices, as the device stand-in reads them.</summary>
    string Devices(params string[] lines)
    {
        var file = Path.Combine(_dir, "devices.txt");
        File.WriteAllLines(file, lines);
        Environment.SetEnvironmentVariable("LINK_DEVICE_FILE", file);
        return file;
    }

    /// <summary>Writes a runtime manifest and makes it the active one the way the OpenXR loader allows.</summary>
    string Runtime(string name, bool library = true, bool service = false)
    {
        var lib = Path.Combine(_dir, name.Replace(' ', '_') + ".so");
        if (library) File.WriteAllText(lib, "");
        var manifest = Path.Combine(_dir, name.Replace(' ', '_') + ".json");
        var runtime = new Dictionary<string, string> { ["name"] = name, ["library_path"] = lib, ["version"] = "1.2.3" };
        if (service) runtime["service_path"] = Path.Combine(TestHub.StubsDir, "runtime.py");
        File.WriteAllText(manifest, System.Text.Json.JsonSerializer.Serialize(new { file_format_version = "1.0.0", runtime }));
        Environment.SetEnvironmentVariable("XR_RUNTIME_JSON", manifest);
        return manifest;
    }

    /// <summary>Asks the runtime stand-in to stop, as its tool pipe allows.</summary>
    static void StopRuntime()
    {
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "dorvivia-runtime-tools");
            pipe.Connect(2000);
            pipe.Write("{\"cmd\":\"stop\"}\n"u8);
            pipe.Flush();
        }
        catch (TimeoutException) { }
    }

    static async Task<Dictionary<string, DevicesService.CheckDto>> Some(TestHub hub, params string[] ids) =>
        (await hub.CallAsync<DevicesService.CheckDto[]>("checks.runSome", new object[] { ids })).ToDictionary(c => c.Id);

    [Fact]
    public async Task RuntimeSnapshot_FindsTheBrandRuntimeFromItsManifest_AndRereadsOnlyOnRefresh()
    {
        var manifest = Runtime("VITURE Runtime");
        using var hub = await TestHub.StartAsync();
        var s = await hub.CallAsync<AppService.RuntimeSnapshotDto>("runtime.snapshot", true);
        Assert.Equal(manifest, s.VitureManifestPath);
        Assert.True(s.VitureIsActive);
        var r = Assert.Single(s.Runtimes);
        Assert.Equal(("Viture", "VITURE Runtime", "1.2.3", true, false, true, true),
            (r.Vendor, r.DisplayName, r.Version, r.IsActive, r.IsRegistered, r.ManifestExists, r.ServiceExists));

        var other = Runtime("SteamVR");
        Assert.Equal(manifest, (await hub.CallAsync<AppService.RuntimeSnapshotDto>("runtime.snapshot", false)).ActiveManifestPath);
        s = await hub.CallAsync<AppService.RuntimeSnapshotDto>("runtime.snapshot", true);
        Assert.Equal((other, null, false), (s.ActiveManifestPath, s.VitureManifestPath, s.VitureIsActive));
        Assert.Equal("SteamVR", Assert.Single(s.Runtimes).Vendor);
    }

    [Fact]
    public async Task SetActiveAndRestore_AnswerWithTheirFailure_WhereTheRegistrationCantBeWritten()
    {
        var manifest = Runtime("VITURE Runtime");
        using var hub = await TestHub.StartAsync();
        var set = await hub.CallAsync<AppService.SwitchResult>("runtime.setActive", manifest);
        Assert.False(set.Ok);
        Assert.Contains("OpenXR", set.Message);
        var bad = await hub.CallAsync<AppService.SwitchResult>("runtime.setActive", Path.Combine(_dir, "none.json"));
        Assert.False(bad.Ok);
        Assert.Contains("none.json", bad.Message);
        var restore = await hub.CallAsync<AppService.SwitchResult>("runtime.restore");
        Assert.False(restore.Ok);
        Assert.NotEmpty(restore.Message);
    }

    [Theory]
    [InlineData("--xr-adapter", "Intel(R) UHD Graphics 770", false)]
    [InlineData("--xr-adapter-list", "[glasses]", true)]
    public void AdapterOneShots_PrintOnStdoutAndExit(string arg, string expected, bool listing)
    {
        var file = Devices(Glasses, "display name=\"DELL U2720Q\" width=3840 height=2160 hz=60 adapter=\"NVIDIA GeForce RTX 4070\"",
            "display name=\"VITURE\" width=1920 height=1200 hz=60 adapter=\"Intel(R) UHD Graphics 770\"");
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LiquidHubBackend"), arg) { RedirectStandardOutput = true };
        psi.Environment["LINK_DEVICE_FILE"] = file;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(20000));
        Assert.Equal(0, p.ExitCode);
        if (listing)
        {
            Assert.Contains("NVIDIA GeForce RTX 4070  (discrete", output);
            Assert.Contains("VITURE  [glasses]", output);
            Assert.EndsWith("XR adapter: Intel(R) UHD Graphics 770\n", output);
        }
        else Assert.Equal(expected, output);
    }

    [Fact]
    public async Task DevicesChecks_ShowTheEndUserChecks_AndLeaveTheDisplayOutWhileTheGlassesAreAway()
    {
        Devices(Glasses, Display);
        using var hub = await TestHub.StartAsync();
        var present = await hub.CallAsync<DevicesService.CheckDto[]>("devices.checks");
        Assert.Equal(new[] { "glasses.usb", "glasses.display", "runtime.installed", "runtime.active", "runtime.running" },
            present.Select(c => c.Id));
        Assert.Equal("pass", present[1].Status);
        Assert.Equal("about", present[2].SettingsSection);

        Devices();
        await hub.CallAsync("health.refresh");
        var away = await hub.CallAsync<DevicesService.CheckDto[]>("devices.checks");
        Assert.DoesNotContain(away, c => c.Id == "glasses.display");
        Assert.Equal("fail", away[0].Status);
    }

    [Fact]
    public async Task DevicesFix_StartsTheRuntimeThroughItsManifest_AndRechecks()
    {
        Runtime("VITURE Runtime", service: true);
        using var hub = await TestHub.StartAsync();
        try
        {
            var after = await hub.CallAsync<DevicesService.CheckDto[]>("devices.fix", "runtime.running");
            Assert.Equal("pass", after.Single(c => c.Id == "runtime.running").Status);
            Assert.Equal("pass", after.Single(c => c.Id == "runtime.active").Status);
        }
        finally { StopRuntime(); }
    }

    [Fact]
    public async Task ChecksPage_ListsRunsAllWithPushes_RunsSome_AndFixes()
    {
        using var hub = await TestHub.StartAsync();
        var list = await hub.CallAsync<DiagService.CheckInfo[]>("checks.list");
        Assert.Contains(list, c => c.Id == "glasses.display" && c.ForEndUsers);
        Assert.Contains(list, c => c.Id == "benchmark" && !c.ForEndUsers && c.SettingsSection == "programs");

        var run = await hub.CallAsync<DiagService.CheckRun>("checks.runAll");
        Assert.Equal(list.Select(c => c.Id).Order(), run.Results.Keys.Order());
        Assert.False(run.AllClear);
        Assert.Equal(run.Results.Values.Count(r => r.Status == "fail"), run.Fails);
        foreach (var _ in list) await hub.WaitNotificationAsync("checks.result");

        Assert.Equal(new[] { "glasses.usb" }, (await Some(hub, "glasses.usb", "no.such")).Keys);
        var fixedUsb = await hub.CallAsync<DevicesService.CheckDto?>("checks.fix", "glasses.usb");
        Assert.Equal("fail", fixedUsb!.Status);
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
        var lines = new List<string>();
        if (glasses) lines.Add(Glasses.Replace("problem=0", "problem=" + problem));
        if (mode is not null) lines.Add($"display name=\"VITURE\" {mode} adapter=\"NVIDIA GeForce RTX 4070\"");
        Devices(lines.ToArray());
        using var hub = await TestHub.StartAsync();
        var r = await Some(hub, "glasses.usb", "glasses.display");
        Assert.Equal(expected, string.Join(" ", r.Values.Select(c => c.Id + "=" + c.Status)));
    }

    [Theory]
    [InlineData(null, "runtime.installed=fail runtime.active=skip runtime.running=skip")]
    [InlineData("VITURE Runtime", "runtime.installed=pass runtime.active=pass runtime.running=fail")]
    [InlineData("VITURE Runtime|nolib", "runtime.installed=fail runtime.active=pass runtime.running=fail")]
    [InlineData("Monado", "runtime.installed=fail runtime.active=skip runtime.running=skip")]
    public async Task RuntimeChecks_FollowTheRegisteredManifests(string? runtime, string expected)
    {
        if (runtime is not null) Runtime(runtime.Split('|')[0], library: !runtime.EndsWith("|nolib"));
        using var hub = await TestHub.StartAsync();
        var r = await Some(hub, "runtime.installed", "runtime.active", "runtime.running");
        Assert.Equal(expected, string.Join(" ", r.Values.Select(c => c.Id + "=" + c.Status)));
    }

    [Fact]
    public async Task RuntimeInstalledFix_ReadsTheRegistrationAgain()
    {
        using var hub = await TestHub.StartAsync();
        Assert.Equal("fail", (await Some(hub, "runtime.installed"))["runtime.installed"].Status);
        Runtime("VITURE Runtime");
        var r = await hub.CallAsync<DevicesService.CheckDto?>("checks.fix", "runtime.installed");
        Assert.Equal("pass", r!.Status);
    }
}
