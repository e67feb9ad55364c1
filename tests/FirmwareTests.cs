/*
 * Runs the backend process with LINK_DEVICE_FILE pointing at a one-line device description in a
 * temporary folder, drives firmware updates over RPC and follows firmware.progress notifications
 * until the update ends as done or failed. After each run the device file is read back to see
 * which app and display versions the glasses now report. Other tests call the package, marker and
 * source-choice logic directly against the firmware folder shipped beside the test binaries. Any
 * external server started by a test is tracked in _servers so Dispose can stop it.
 */
using System.Diagnostics;
using System.Text.Json;
using Link.Core.Glasses;
using Xunit;
using Progress = Link.Backend.Services.FirmwareService.Progress;
using State = Link.Backend.Services.FirmwareService.StateDto;

namespace Link.Tests;

/// Firmware update through the real program started as the shell starts it (its firmware child is
/// the program itself), over the gfu and device stand-ins and the firmware cloud stand-in.
public sealed class FirmwareTests : IDisposable {
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own folder and its own
	/// devices.txt.
	/// </summary>
	readonly string _dir = Directory.CreateTempSubdirectory("fwtest").FullName;
	readonly List<Process> _servers = new();
	string DeviceFile => Path.Combine(_dir, "devices.txt");
	/// <summary>
	/// The shipped firmware package; the plan, manifest and direct-flash tests read their image
	/// files from here.
	/// </summary>
	static string Bundled => Path.Combine(AppContext.BaseDirectory, "firmware");

	public void Dispose() {
		// Only the cloud test adds a process here; every process in the list is killed when the
		// test ends.
		foreach (var p in _servers) { p.Kill(); p.Dispose(); }
	}

	/// <summary>
	/// Overwrites the device file with a single USB line. The defaults describe an application-mode
	/// device with app 1.0.0 and display 001_000100, older than the 1.2.0 and 001_000120 the
	/// shipped package offers. The pid is written as four hex digits, so 0x1101 becomes "1101".
	/// </summary>
	void Plug(int pid = 0x1101, string app = "1.0.0", string dp = "001_000100") =>
		File.WriteAllText(DeviceFile, $"usb vid=35CA pid={pid:X4} name=\"DORVIVIA Pro\" driver=WinUSB problem=0 " +
			$"instance=USB\\VID_35CA&PID_{pid:X4}\\0001 firmware={app} dp={dp}\n");

	/// <summary>
	/// Starts the backend in --dev mode with the device file. Each extra pair is added on top and
	/// replaces any earlier value for the same key, so one test can set GFU_STEP_MS and another
	/// GFU_FAIL_PHASE. A null dataRoot leaves the data folder to TestHub.
	/// </summary>
	Task<TestHub> Hub(string? dataRoot = null, params (string Key, string Value)[] env) {
		var e = new Dictionary<string, string?> { ["LINK_DEVICE_FILE"] = DeviceFile };
		foreach (var (k, v) in env) e[k] = v;
		return TestHub.StartProcessAsync(["--dev"], e, dataRoot);
	}

	/// <summary>
	/// Reads firmware.progress notifications one at a time and drops each one that does not match,
	/// so a step that was already sent earlier is never seen. Each single wait is given 60000 ms.
	/// </summary>
	static async Task<Progress> Until(TestHub hub, Func<Progress, bool> match) {
		while (true) {
			var p = (await hub.WaitNotificationAsync("firmware.progress", 60000))
				.Deserialize<Progress>(Link.Backend.HubServer.JsonOptions)!;
			if (match(p)) return p;
		}
	}

	static Task<State> StateOf(TestHub hub) => hub.CallAsync<State>("firmware.state");
	/// <summary>
	/// Asks for an update from the "bundled" source, with null as the second argument; the tests
	/// expect a null answer when the update is accepted.
	/// </summary>
	static Task<string?> Update(TestHub hub) => hub.CallAsync<string?>("firmware.update", "bundled", null);

	/// <summary>
	/// Waits for whichever terminal step arrives first, "done" or "failed".
	/// </summary>
	static Task<Progress> End(TestHub hub) => Until(hub, p => p.Step is "done" or "failed");

	[Fact]
	public async Task UpdateFromBundled_FlashesReplugsAndReadsTheNewVersionBack() {
		Plug();
		using var hub = await Hub();
		var state = await StateOf(hub);
		// With 1.0.0 plugged and no cloud keys, the state offers the bundled 1.2.0 and nothing is
		// running yet.
		Assert.Equal((0x1101, "1.2.0", "bundled", false, "idle"),
			(state.Pid, state.Available, state.AvailableSource, state.CloudOn, state.Progress.Step));
		// Without keys a check stays on the bundled firmware.
		Assert.Equal("bundled", (await hub.CallAsync<State>("firmware.checkCloud")).AvailableSource);

		Assert.Null(await Update(hub));
		// The test waits for "flashing" before it queries health and devices, so both of them see
		// the update while it is still running.
		await Until(hub, p => p.Step == "flashing");
		// The health page and the devices page see the update as busy.
		var health = await hub.CallAsync<JsonElement>("health.refresh");
		Assert.Equal("firmware-updating", health.GetProperty("State").GetProperty("Code").GetString());
		// A repair request made during a flash must not start a device repair, so no
		// devices.repairing notification is sent.
		await hub.CallAsync("devices.repair");
		Assert.DoesNotContain(hub.Notifications, n => n.Method == "devices.repairing");

		await Until(hub, p => p.Step == "replug");
		var end = await End(hub);
		// The result is "ok", and the target is the version that was written.
		Assert.Equal(("done", "ok", "1.2.0"), (end.Step, end.Result, end.Target));
		// The pid, name and instance stay the same. Only the firmware and dp fields are rewritten,
		// to 1.2.0 and 001_000120.
		Assert.Contains("pid=1101 name=\"DORVIVIA Pro\" driver=WinUSB problem=0 instance=USB\\VID_35CA&PID_1101\\0001 firmware=1.2.0 dp=001_000120",
			File.ReadAllText(DeviceFile));
		state = await StateOf(hub);
		// Once the update has succeeded, the current version equals the offer, so there is no
		// update level and nothing is left unfinished.
		Assert.Equal(("1.2.0", "none", false), (state.Current, state.Level, state.Incomplete));
	}

	[Fact]
	public async Task UpdateFromCloud_ChecksDownloadsFlashesAndReports() {
		Plug();
		var cloud = Path.Combine(_dir, "cloud");
		// A cloud release is a folder under releases/ that holds app and dp images named the same
		// way as the shipped ones, plus a release.json file with notes per language.
		var release = Directory.CreateDirectory(Path.Combine(cloud, "releases", "r130")).FullName;
		File.WriteAllText(Path.Combine(release, "10_app_1.3.0.bin"), "app 1.3.0");
		File.WriteAllText(Path.Combine(release, "10_dp_001_000130.bin"), "dp 001_000130");
		File.WriteAllText(Path.Combine(release, "release.json"), """{"note":{"en-us":"Steadier tracking","zh-cn":"追踪更稳"}}""");
		var dataRoot = Directory.CreateTempSubdirectory("hubtest").FullName;
		// This key-file path is passed to the cloud server with --keys, and the hub is later
		// started on the same data root.
		var keys = Path.Combine(dataRoot, "DORVIVIA", "Liquid", FirmwareCloudKeys.FileName);
		Directory.CreateDirectory(Path.GetDirectoryName(keys)!);
		var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (var a in new[] { Path.Combine(TestHub.StubsDir, "firmware_cloud.py"), cloud, "--key", "k1", "--keys", keys })
			psi.ArgumentList.Add(a);
		var server = Process.Start(psi)!;
		_servers.Add(server);
		// The first line the server prints is its address, so reading it also waits until the
		// server is ready.
		Assert.StartsWith("http://127.0.0.1:", await server.StandardOutput.ReadLineAsync());

		using var hub = await Hub(dataRoot);
		var state = await hub.CallAsync<State>("firmware.checkCloud");
		// Checking the cloud turns cloud on and moves the offer to cloud 1.3.0, which is newer
		// than the bundled 1.2.0.
		Assert.Equal((true, "1.3.0", "cloud"), (state.CloudOn, state.Available, state.AvailableSource));
		Assert.Null(await Update(hub));
		var end = await End(hub);
		Assert.Equal(("done", "ok", "1.3.0"), (end.Step, end.Result, end.Target));
		Assert.Contains("firmware=1.3.0 dp=001_000130", File.ReadAllText(DeviceFile));
		var reports = Path.Combine(cloud, "reports.jsonl");
		// The report reaches the server after "done". The loop polls for reports.jsonl up to 50
		// times, 100 ms apart, which gives about 5 seconds.
		for (var i = 0; i < 50 && !File.Exists(reports); i++) await Task.Delay(100);
		Assert.Contains("\"toApp\": \"1.3.0\"", File.ReadAllText(reports));
	}

	[Fact]
	public async Task CancelDuringTransfer_FailsAsCancelledAndLeavesTheGlassesAlone() {
		Plug();
		// GFU_STEP_MS=300 slows each transfer step down, so the cancel arrives while the transfer
		// is still running.
		using var hub = await Hub(null, ("GFU_STEP_MS", "300"));
		Assert.Null(await Update(hub));
		// Waits until the transfer phase can be cancelled and has made some progress, so the
		// cancel does not land before the transfer starts.
		await Until(hub, p => p is { Phase: "transfer", CanCancel: true, Percent: > 0 });
		Assert.True(await hub.CallAsync<bool>("firmware.cancel"));
		var end = await End(hub);
		// The Error field holds the phase the update was in when it was cancelled.
		Assert.Equal(("failed", "cancelled", "transfer"), (end.Step, end.Result, end.Error));
		// The device file still shows the old versions, so nothing was written.
		Assert.Contains("firmware=1.0.0 dp=001_000100", File.ReadAllText(DeviceFile));
		// Dismiss clears the finished progress, and the state goes back to "idle".
		await hub.CallAsync("firmware.dismiss");
		Assert.Equal("idle", (await StateOf(hub)).Progress.Step);
	}

	// A failure in the MCU transfer is retried once and then reported with its phase; an image gfu
	// refuses as a test image was never written, so it is "no-image". The glasses keep their firmware.
	[Theory]
	[InlineData("GFU_FAIL_PHASE", "4", "flash", "transfer")]
	[InlineData("GFU_TEST_IMAGE", "1", "no-image", null)]
	public async Task FailedFlash_IsReportedAsTheCodeSays(string key, string value, string result, string? detail) {
		Plug(dp: "001_000120"); // display current: an MCU-only plan, which is retried
		using var hub = await Hub(null, (key, value));
		Assert.Null(await Update(hub));
		var end = await End(hub);
		// "no-image" carries no phase detail, while the failed MCU phase reports "transfer".
		Assert.Equal(("failed", result, detail), (end.Step, end.Result, end.Error));
		Assert.Contains("firmware=1.0.0 dp=001_000120", File.ReadAllText(DeviceFile));
		// Both are MCU-phase failures (-1 counts as one), so each was tried twice, not more.
		Assert.Equal(2, hub.StdErr.ToString().Split("retrying without a replug").Length);
	}

	[Fact]
	public async Task UnfinishedFlash_IsOfferedAsARepairWhichClearsIt() {
		Plug();
		var dataRoot = Directory.CreateTempSubdirectory("hubtest").FullName;
		// This sets the variable for the test process itself, so the marker saved below and the
		// history file read at the end use the same data root as the hub.
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataRoot);
		// What a hub that died mid-flash leaves behind.
		new FirmwareMarker(0x1101, "1.0.0", "1.2.0", null, false, "bundled", "flashing", DateTime.UtcNow.AddMinutes(-5), 1).Save();
		using var hub = await Hub(dataRoot);
		State state;
		// The glasses are read a few seconds after start; they still have the old firmware.
		for (var i = 0; (state = await StateOf(hub)).Level != "repair" && i < 60; i++)
			await Task.Delay(250);
		// The hub reads the unfinished marker and offers a repair toward the marker's target.
		Assert.Equal(("repair", true, "1.2.0"), (state.Level, state.Incomplete, state.IncompleteTarget));
		while ((await StateOf(hub)).Progress.Step != "idle") await Task.Delay(250);

		// With the unfinished marker in place, this update is the repair.
		Assert.Null(await Update(hub));
		// That flash counts as written in this power cycle: the display is written only after a replug.
		await Until(hub, p => p.Step == "replug-first");
		// Putting "#" in front of the line takes the device out of the file, which looks like an
		// unplug. The test waits for the "unplugged" phase and then writes the original line back,
		// which looks like a replug.
		var line = File.ReadAllText(DeviceFile);
		File.WriteAllText(DeviceFile, "#" + line);
		await Until(hub, p => p.Phase == "unplugged");
		File.WriteAllText(DeviceFile, line);
		// The "is var end" pattern names the result inline, so the step and the result can be
		// compared as one tuple.
		Assert.Equal(("done", "ok"), await End(hub) is var end ? (end.Step, end.Result) : default);
		// A finished repair deletes the unfinished-flash marker.
		Assert.Null(FirmwareMarker.Load());
		// The history entry records this run as a repair of the bundled firmware that finished.
		Assert.Contains("\"Source\":\"bundled-repair\",\"Step\":\"done\"", File.ReadAllText(FirmwareHistory.FilePath));
		// A repair rewrites the display firmware too.
		Assert.Contains("firmware=1.2.0 dp=001_000120", File.ReadAllText(DeviceFile));
	}

	[Theory]
	[InlineData("001_000100", "ok", "normal")]
	[InlineData("000_000000", "broken", "repair")]
	public async Task CheckDisplay_ReadsTheGlassesAndOffersARepairForABlankDisplay(string dp, string answer, string level) {
		// The app version is already current, so only the display reading decides the outcome.
		Plug(app: "1.2.0", dp: dp);
		using var hub = await Hub();
		// A normal display version reads as "ok". The all-zero reading counts as a blank display,
		// is answered "broken" and raises the level to "repair".
		Assert.Equal(answer, await hub.CallAsync<string>("firmware.checkDisplay"));
		Assert.Equal(level, (await StateOf(hub)).Level);
	}

	[Fact]
	public async Task Children_RunOnTheirOwn() {
		// PID 0x1100 is the boot-mode device; the info line below reports it as 4352, which is
		// 0x1100 in decimal.
		Plug(0x1100);
		// Starts the backend binary directly with a child flag instead of going through the hub,
		// using the same device file and data home. It returns the exit code and the non-empty
		// lines of stdout.
		async Task<(int Code, string[] Lines)> Run(params string[] args) {
			var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LiquidHubBackend"))
				{ RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
			foreach (var a in args) psi.ArgumentList.Add(a);
			psi.Environment["LINK_DEVICE_FILE"] = DeviceFile;
			psi.Environment["XDG_DATA_HOME"] = _dir;
			using var p = Process.Start(psi)!;
			var stdout = await p.StandardOutput.ReadToEndAsync();
			await p.WaitForExitAsync();
			return (p.ExitCode, stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries));
		}
		var info = await Run("--firmware-info", "--pid", "1100");
		Assert.Equal(0, info.Code);
		// In boot mode the app and peripheral versions come back empty.
		Assert.Contains("""{"type":"info","productId":4352,"mode":1,"bootVersion":"B1.00","appVersion":"","peripheralVersion":""}""", info.Lines);

		var outFile = Path.Combine(_dir, "flash.jsonl");
		// The flash child writes one JSON object per line to the --out file instead of stdout.
		var flash = await Run("--firmware-flash", "--pid", "1100", Path.Combine(Bundled, "10_app_1.2.0.bin"), "--out", outFile);
		Assert.Equal(0, flash.Code);
		var lines = File.ReadAllLines(outFile).Select(l => JsonDocument.Parse(l).RootElement).ToList();
		// At least one status line reached phase 4 during the flash.
		Assert.Contains(lines, l => l.GetProperty("type").GetString() == "status" && l.GetProperty("phase").GetInt32() == 4);
		// The last line reports success: error 0 and failedPhase -1.
		Assert.Equal("""{"type":"done","error":0,"failedPhase":-1}""", File.ReadAllLines(outFile).Last());
		// Written in boot mode, the glasses come back as the application PID.
		Assert.Contains("pid=1101", File.ReadAllText(DeviceFile));
		// No device with PID 1104 is plugged, so the info child exits with code 1.
		Assert.Equal(1, (await Run("--firmware-info", "--pid", "1104")).Code);
	}

	// Which image a device gets from the bundled package.
	[Theory]
	[InlineData(0x1100, null, true, "1.2.0", null)]               // boot mode: the MCU only
	[InlineData(0x1101, "001_000100", false, "1.2.0", "001_000120")] // another display version
	[InlineData(0x1101, "000_000000", false, "1.2.0", "001_000120")] // a blank display
	[InlineData(0x1101, "001_000120", false, "1.2.0", null)]          // display already current
	[InlineData(0x1101, null, false, "1.2.0", null)]                  // display unread
	[InlineData(0x1101, null, true, "1.2.0", "001_000120")]           // ...unless it is a repair
	[InlineData(0x1104, "001_000100", false, "1.2.0", "001_000120")]
	[InlineData(0x1234, null, true, null, null)]                      // not a controller
	public void Plan_PicksTheImagesForTheDevice(int pid, string? fromDp, bool repair, string? app, string? dp) {
		// The third argument is false in every row. A null plan means the package has no images
		// for that pid.
		var plan = FirmwarePackage.Scan(Bundled).Plan(pid, fromDp, false, repair);
		// The peripheral flag is expected to be set exactly when a display image is planned.
		Assert.Equal((app, dp, dp != null), (plan?.TargetApp, plan?.TargetDp, plan?.Peripheral ?? false));
		if (plan != null)
			Assert.All(plan.Files, f => Assert.StartsWith(FirmwarePackage.FamilyOf(pid) + "_", f.Name));
	}

	/// <summary>
	/// Versions are compared as numbers, so 1.10.0 beats both 1.9.0 and 1.2.0. When repairing, the
	/// bundled package is chosen even if the cloud is newer, unless there is no bundled version. A
	/// local package wins over both.
	/// </summary>
	[Theory]
	[InlineData(false, false, "1.2.0", "1.10.0", FirmwareSource.Cloud)]
	[InlineData(false, false, "1.10.0", "1.9.0", FirmwareSource.Bundled)]
	[InlineData(false, true, "1.2.0", "1.3.0", FirmwareSource.Bundled)]
	[InlineData(false, true, null, "1.3.0", FirmwareSource.Cloud)]
	[InlineData(true, false, "1.2.0", "1.3.0", FirmwareSource.Local)]
	public void ChooseSource_TakesTheNewerOfferUnlessRepairing(bool local, bool repair, string? bundled, string? cloud, FirmwareSource want) =>
		Assert.Equal(want, FirmwarePackage.ChooseSource(local, repair, bundled, cloud));

	/// <summary>
	/// Version parts are compared as numbers, so "01.03.00" reads as 1.3.0, which is newer than the
	/// offer, and no update is due. An unknown current version still gets a normal update.
	/// </summary>
	[Theory]
	[InlineData("1.0.0", "1.2.0", false, FirmwareUpdateLevel.Normal)]
	[InlineData("1.0.0", "1.2.0", true, FirmwareUpdateLevel.Forced)]
	[InlineData("1.2.0", "1.2.0", true, FirmwareUpdateLevel.None)]
	[InlineData("01.03.00", "1.2.0", false, FirmwareUpdateLevel.None)]
	[InlineData(null, "1.2.0", false, FirmwareUpdateLevel.Normal)]
	public void LevelFor_OnlyANewerOfferIsAnUpdate(string? current, string offered, bool force, FirmwareUpdateLevel want) =>
		Assert.Equal(want, FirmwarePackage.LevelFor(current, offered, force));

	/// <summary>
	/// With no target display version, any non-blank reading is "ok". A blank or unread display
	/// after a display write is "display", and a different app version is "mismatch".
	/// </summary>
	[Theory]
	[InlineData("1.2.0", "001_000120", "1.2.0", "001_000120", "ok")]
	[InlineData("1.2.0", null, "1.2.0", "001_000100", "ok")]
	[InlineData("1.2.0", null, "1.2.0", "000_000000", "display")]
	[InlineData("1.2.0", "001_000120", "1.2.0", null, "display")]
	[InlineData("1.2.0", "001_000120", "1.0.0", "001_000120", "mismatch")]
	public void Verdict_ComparesWhatWasWrittenWithWhatIsRead(string target, string? targetDp, string app, string? dp, string want) =>
		Assert.Equal(want, FirmwareMarker.Verdict(target, targetDp, app, dp));

	[Fact]
	public void VerifyManifest_CatchesAChangedImage() {
		// The package is copied first, so appending a byte changes the copy and leaves the shipped
		// files untouched.
		var copy = Directory.CreateDirectory(Path.Combine(_dir, "pkg")).FullName;
		foreach (var f in Directory.GetFiles(Bundled)) File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
		Assert.Null(FirmwarePackage.Scan(copy).VerifyManifest());
		File.AppendAllText(Path.Combine(copy, "09_dp_001_000120.bin"), "x");
		// The manifest check names the first file whose size no longer matches.
		Assert.Equal("09_dp_001_000120.bin: size differs", FirmwarePackage.Scan(copy).VerifyManifest());
	}
}
