/*
 * Updates the glasses' firmware and reports the result, judging success by what the glasses read
 * back afterwards. RPC calls, USB plug events, health changes and a five-second cloud timer all
 * start work here. RunAsync stops the runtime, reads versions and flashes the files by running
 * this same executable again as a child process, and reads the child's JSON lines from a temporary
 * file. A single Progress record holds the current step and is replaced mostly through
 * SetProgress, which also pushes it to clients; Busy is worked out from that step and blocks most
 * entry points. A FirmwareMarker saved on disk carries an unfinished or unconfirmed flash across
 * replugs and restarts. Each outcome goes to the firmware history, analytics events and cloud
 * reports.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using StreamJsonRpc;
using Link.Backend.Firmware;
using Link.Core;
using Link.Core.Glasses;
using Link.Core.Hosts;
using Link.Core.Logs;
using Link.Core.Localization;
using Link.Core.Health;
using Link.Core.Runtime;
using Link.Core.Updates;

namespace Link.Backend.Services;

/// <summary>
/// Updates the glasses' firmware from the Developer page. The flash runs in a child copy of this
/// executable (`--firmware-flash`), and its JSON lines are turned into progress. What confirms an
/// update is the version read AFTER the glasses are replugged. Only one thing runs at a time, and
/// not while a session holds the glasses.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FirmwareService : IHubService, IDisposable {
	/// <summary>
	/// Vendor ID that each USB filter in this class compares against; devices with any other VID
	/// are ignored here.
	/// </summary>
	private const int VitureVid = 0x35CA;

	private readonly HubState _state;
	/// <summary>
	/// Either 0 or 1, swapped with Interlocked.Exchange, so only one ConfirmAfterReplugAsync runs
	/// its body at a time; a call that overlaps another returns at once.
	/// </summary>
	private int _confirming;
	/// <summary>
	/// Opened when the health monitor reports that a page took the glasses. It keeps the pid and
	/// the app version from before, and CheckAfterWebsiteAsync clears it once it has settled what
	/// the page did.
	/// </summary>
	private volatile PageSession? _pageSession;
	/// <summary>
	/// True from the page taking the glasses until it gives them back; Preflight refuses updates
	/// while it is set, and the website check waits for it to clear.
	/// </summary>
	private volatile bool _pageHolds;
	/// <summary>
	/// Same 0/1 guard as _confirming, for CheckAfterWebsiteAsync.
	/// </summary>
	private int _websiteChecking;
	/// <summary>
	/// Guards _child and the busy check-and-set in Update, so Cancel and RunChildAsync never see a
	/// half-set child.
	/// </summary>
	private readonly object _gate = new();
	/// <summary>
	/// Current step shown to clients; Busy reads it, so replacing it also decides what may run
	/// next.
	/// </summary>
	private volatile Progress _progress = Progress.Idle;
	/// <summary>
	/// Child process that is running now; Cancel writes a "cancel" line to its stdin.
	/// </summary>
	private Process? _child;
	private CancellationTokenSource? _run;
	private IDisposable? _usbWatch;
	/// <summary>
	/// Details of the run in progress, filled in by RunAsync and set to null by Finish, so history,
	/// report and end event are written once per run.
	/// </summary>
	private RunInfo? _info;
	/// <summary>
	/// Set when this process ran a flash since the glasses were last unplugged. A display-firmware
	/// plan that finds it set asks for a replug first.
	/// </summary>
	private bool _flashedThisPowerCycle;
	/// <summary>
	/// Set when display firmware was written since the last unplug. An MCU-only plan that finds it
	/// set asks for a replug first. Both flags are cleared on unplug.
	/// </summary>
	private bool _dpWrittenThisPowerCycle;
	/// <summary>
	/// Counts unplug events; ReadVersionsAsync compares it before and after a read to notice an
	/// unplug in between.
	/// </summary>
	private int _unplugs;
	/// <summary>
	/// Set once a run writes the display firmware a second time. It allows at most one such retry
	/// per run, and SetProgress marks flashing and replug steps as Again while it is set.
	/// </summary>
	private bool _writingAgain;
	/// <summary>
	/// Set once a "flashing" marker has been answered by a real read, or once a run failed; cleared
	/// on unplug. While it is set, a replug does not re-check the unfinished flash.
	/// </summary>
	private volatile bool _unfinishedChecked;
	/// <summary>
	/// True while ConfirmSoonAsync waits to check an unfinished flash; GetState hides the
	/// incomplete state until that check has answered.
	/// </summary>
	private volatile bool _unfinishedPending;
	/// <summary>
	/// Null when no cloud keys were loaded; every cloud path then returns early and only the
	/// bundled firmware is used.
	/// </summary>
	private FirmwareCloudClient? _cloud;
	/// <summary>
	/// Last cloud answer: the pid it was asked for, the newest release, and the folder it was
	/// downloaded to, if any.
	/// </summary>
	private volatile CloudState? _cloudState;
	/// <summary>
	/// One permit, taken with a zero wait, so a cloud check that overlaps another is skipped rather
	/// than queued.
	/// </summary>
	private readonly SemaphoreSlim _cloudGate = new(1, 1);
	private Timer? _cloudTimer;
	/// <summary>
	/// MaxValue keeps the timer from ever checking until Start or a plug sets a real due time.
	/// </summary>
	private DateTime _cloudDueUtc = DateTime.MaxValue;
	/// <summary>
	/// Names what made the next tick due ("start", "plug", "daily") and goes into the analytics
	/// event.
	/// </summary>
	private string _cloudTrigger = "start";
	/// <summary>
	/// Set by Start.
	/// </summary>
	public static FirmwareService? Instance { get; private set; }

	/// <summary>
	/// How long WaitReplugAsync waits for the glasses to leave and come back before it gives up.
	/// </summary>
	public static readonly TimeSpan ReplugWait = TimeSpan.FromMinutes(3);
	/// <summary>
	/// How long other devices of the vendor must be back, while the glasses are not, before the
	/// replug phase shows "partial".
	/// </summary>
	public static readonly TimeSpan PartialWait = TimeSpan.FromSeconds(8);
	/// <summary>
	/// How long the glasses must stay present, after having been gone, before a replug counts.
	/// </summary>
	public static readonly TimeSpan ReplugSteady = TimeSpan.FromSeconds(1.5);
	/// <summary>
	/// Upper bound on how long WaitRuntimeVersionAsync polls the runtime's log.
	/// </summary>
	private static readonly TimeSpan VerifyWait = TimeSpan.FromSeconds(45);
	// The PIDs of the glasses' controller, in application and in boot mode.
	private static readonly int[] s_pids = {
		0x1101, 0x1104,
		0x1100, 0x1103,
	};

	/// <summary>
	/// Marker attempt count from which GetState suggests the website in boot mode: with attempts 2
	/// it is suggested, with attempts 1 it is not.
	/// </summary>
	public const int WebsiteAfterAttempts = 2;

	public FirmwareService(HubState state) {
		_state = state;
	}

	/// <summary>
	/// Steps that own the glasses or a read of them; "idle", "done" and "failed" are not busy, so a
	/// finished run no longer blocks anything while its result stays on show.
	/// </summary>
	public bool Busy => _progress.Step is "checking" or "flashing" or "preparing" or "verifying"
		or "downloading" or "replug-first" or "replug";

	/// <summary>
	/// Must run before the RPC methods are used: it sets Instance, gives the health monitor its
	/// callbacks, starts the cloud timer when keys exist, and subscribes to USB changes.
	/// </summary>
	public void Start() {
		Instance = this;
		_state.Health.FirmwareUpdating = () => Busy;
		_state.Health.FirmwareChecking = () => _progress.Step == "checking";
		// The health monitor is what sees a page (the website's updater) holding the glasses.
		_state.Health.Changed += h => { if (h.Code == "page-glasses") OnPageTookGlasses(); else if (h.Code != "no-glasses") OnPageReturnedGlasses(); };
		// A flash left unfinished counts as already written in this power cycle.
		_dpWrittenThisPowerCycle = _flashedThisPowerCycle = FirmwareMarker.Load()?.State == "flashing";

		var keys = FirmwareCloudKeys.Load();
		if (keys != null) {
			_cloud = new FirmwareCloudClient(keys);
			// First check is due 20 s after start; with a 5 s tick it runs between 20 and 25 s.
			_cloudDueUtc = DateTime.UtcNow.AddSeconds(20);
			_cloudTrigger = "start";
			_cloudTimer = new Timer(_ => _ = CloudTickAsync(), null,
				TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
		}
		HubLog.Write("firmware", _cloud == null
			? "cloud: no keys in this build, bundled firmware only"
			: "cloud: on");

		// Only controllers of this vendor with a known family get through. An unplug resets the
		// per-power-cycle state; an arrival in application mode schedules a cloud check and
		// confirmation reads.
		_usbWatch = _state.Host.WatchUsb(c => {
			if (c.Vid != VitureVid || FirmwarePackage.FamilyOf(c.Pid) == null) return;
			if (!c.Arrived) {
				_dpWrittenThisPowerCycle = _flashedThisPowerCycle = false;
				_unfinishedChecked = false;
				Interlocked.Increment(ref _unplugs);
				// A leftover done or failed result is cleared back to idle once the glasses leave.
				if (!Busy && _progress.Step is "done" or "failed") SetProgress(Progress.Idle);
				return;
			}
			// Boot-mode arrivals are ignored here: CheckCloudAsync and ConfirmAfterReplugAsync
			// both skip boot pids.
			if (FirmwarePackage.IsBootPid(c.Pid)) return;
			_cloudDueUtc = DateTime.UtcNow.AddSeconds(15);
			_cloudTrigger = "plug";
			_ = ConfirmSoonAsync();
			// The glasses came back while a page session is still open but no longer held, so what
			// the website did is checked now.
			if (_pageSession is not null && !_pageHolds) _ = CheckAfterWebsiteAsync();
		});

		// A marker left "flashing", or "pending-replug" with a display write, gets the same
		// confirmation reads at startup that a plug would start.
		var held = FirmwareMarker.Load();
		if (held != null && (held.State == "flashing" || held.State == "pending-replug" && held.Peripheral))
			_ = ConfirmSoonAsync();
	}

	public void Dispose() { _usbWatch?.Dispose(); _cloudTimer?.Dispose(); }

	/// <summary>
	/// Runs on each 5 s tick but does work only when due and idle. The next due time is set before
	/// the check, so a slow or failing check is not repeated on every tick, and the trigger falls
	/// back to "daily" after one use. ReportAsync is then called with no new item.
	/// </summary>
	private async Task CloudTickAsync() {
		if (_cloud == null || Busy || DateTime.UtcNow < _cloudDueUtc) return;
		_cloudDueUtc = DateTime.UtcNow + FirmwareCloudClient.CacheAge;
		var trigger = _cloudTrigger; _cloudTrigger = "daily";
		try { await CheckCloudAsync(false, CancellationToken.None, trigger); }
		catch (Exception e) { HubLog.Write("firmware", $"cloud check failed: {e.Message}"); }
		await ReportAsync(null);
	}

	/// <summary>
	/// Uses the first present controller in application mode, and returns when there is none or
	/// another check holds the gate. It lists releases for that pid with the runtime's version and
	/// the language, takes the newest, and downloads it only when the cloud is the chosen source
	/// and the release is newer than the glasses.
	/// </summary>
	private async Task CheckCloudAsync(bool force, CancellationToken ct, string? trigger = null) {
		if (_cloud == null) return;
		var present = Present().FirstOrDefault(d => !FirmwarePackage.IsBootPid(d.Pid));
		if (present is null) return;
		var pid = present.Pid;
		if (!await _cloudGate.WaitAsync(0, ct)) return;
		try {
			var current = RuntimeFirmwareLog.Shared.Latest(pid)?.Version;
			// Any language starting with "zh" is sent as "zh-cn"; every other language is sent as
			// "en-us".
			var language = L.Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-cn" : "en-us";
			var list = await _cloud.ListAsync(pid, current, null, language, force, ct);
			// Neither host answered, so the previous _cloudState stays in place.
			if (list == null) {
				HubLog.Write("firmware", "cloud: no answer from either host");
				TrackCheck(trigger, "error");
				return;
			}
			var newest = FirmwareCloudClient.Newest(list.Releases, pid);
			var bundled = FirmwarePackage.Scan(BundledDir)
				.AppsFor(pid, test: false).FirstOrDefault()?.Version;
			string? dir = null;
			// Needs all three: a newest release, ChooseSource picking the cloud over the bundled
			// version, and that release being newer than the glasses' version, or that version
			// being unknown.
			var worth = newest is not null
				&& FirmwarePackage.ChooseSource(false, false, bundled, newest.Version) == FirmwareSource.Cloud
				&& (current == null || FirmwareUpdates.Compare(newest.Version, current) > 0);
			if (worth) {
				dir = await _cloud.DownloadAsync(newest!, ct);
				// The retry happens only when the list came from the cache; a fresh list whose
				// download failed is not retried here.
				if (dir == null && list.FromCache) {
					// A cached answer whose download failed: one retry that bypasses the cache.
					var fresh = await _cloud.ListAsync(pid, current, null, language, true, ct);
					var again = fresh == null ? null : FirmwareCloudClient.Newest(fresh.Releases, pid);
					if (again != null) { newest = again; dir = await _cloud.DownloadAsync(again, ct); }
				}
			}
			// Dir stays null when nothing was worth downloading or the download failed.
			// ChooseSource then hands RunAsync the release to download during the run.
			_cloudState = new CloudState(pid, newest, dir, list.FetchedUtc, list.Host);
			HubLog.Write("firmware", $"cloud ({list.Host ?? "cache"}{(list.FromCache ? ", cached" : "")}): newest {newest?.Version ?? "none"}" +
				(worth ? (dir != null ? ", downloaded" : ", download failed") : ", nothing newer than here"));
			// Unlike worth, this ignores the bundled comparison, so the event can say "available"
			// even when the bundled package already covers that release.
			var available = newest is not null && (current == null || FirmwareUpdates.Compare(newest.Version, current) > 0);
			TrackCheck(trigger, !available ? "up_to_date" : newest!.ForceUpdate ? "forced" : "available");
		} finally { _cloudGate.Release(); }
	}

	// --- Analytics

	private void TrackCheck(string? trigger, string result) {
		if (trigger is null) return; // only the cloud's upkeep is tallied, not the page's polling
		// Marked as an error event only for the "error" result.
		_state.Analytics?.Event("firmware:update_check", new JsonObject {
			["source"] = "cloud", ["result"] = result, ["trigger"] = trigger,
		}, isError: result == "error");
	}

	// source is bundled | local | cloud; a repair from the bundled package is flagged by is_repair.
	private static JsonObject RunProps(RunInfo run) {
		// "from" and "to" are added only when known, so a run that failed before reading the
		// glasses carries neither.
		var props = new JsonObject {
			["source"] = run.Source == "bundled-repair" ? "bundled" : run.Source,
			["is_repair"] = run.Source == "bundled-repair",
		};
		if (run.From != null) props["from"] = run.From;
		if (run.Target != null) props["to"] = run.Target;
		return props;
	}

	/// <summary>
	/// A cloud release counts only when the cached state is for the same family as this pid.
	/// Bundled tells Preflight to check the manifest. Download is set when the cloud wins but is
	/// not downloaded yet: RunAsync then downloads it and either switches to "cloud" or falls back
	/// to the bundled folder.
	/// </summary>
	private (string Dir, string Source, bool Bundled, FirmwareCloudRelease? Download) ChooseSource(
		int pid, string? localFolder, bool repair) {
		var bundledVersion = FirmwarePackage.Scan(BundledDir)
			.AppsFor(pid, test: false).FirstOrDefault()?.Version;
		var cs = _cloudState;
		var cloudNewest = cs?.Newest is { } newest && FirmwarePackage.FamilyOf(cs.Pid) == FirmwarePackage.FamilyOf(pid)
			? newest : null;
		switch (FirmwarePackage.ChooseSource(localFolder != null, repair, bundledVersion, cloudNewest?.Version)) {
		case FirmwareSource.Cloud when cs!.Dir != null:
			return (cs.Dir, "cloud", false, null);
		case FirmwareSource.Cloud:
			return (BundledDir, "bundled", true, cloudNewest); // not downloaded yet: the run downloads it
		case FirmwareSource.Local:
			return (localFolder!, "local", false, null);
		default: return (BundledDir, "bundled", true, null);
		}
	}

	[JsonRpcMethod("firmware.checkCloud")]
	public async Task<StateDto> CheckCloud(CancellationToken ct) {
		if (!Busy) await CheckCloudAsync(true, ct, "user"); // a click, so forced
		return GetState();
	}

	private static string BundledDir => Path.Combine(AppContext.BaseDirectory, "firmware");

	/// <summary>What is in the glasses and what the firmware on offer is, without touching them.</summary>
	[JsonRpcMethod("firmware.state")]
	public StateDto GetState() {
		var present = Present();
		// The first present controller decides everything below; with several, the rest are
		// ignored here and Preflight refuses with "several".
		var pid = present.FirstOrDefault()?.Pid;
		var boot = pid is int p && FirmwarePackage.IsBootPid(p);
		// The version comes from the runtime's log, not from reading the glasses; in boot mode it
		// stays null.
		var current = pid is int q && !boot ? RuntimeFirmwareLog.Shared.Latest(q)?.Version : null;
		var package = FirmwarePackage.Scan(BundledDir);
		var bundledApp = pid is int r ? package.AppsFor(r, test: false).FirstOrDefault()?.Version : null;
		// The cloud's firmware is offered instead when it is the one to choose.
		var available = bundledApp;
		var availableSource = bundledApp is null ? null : "bundled";
		string? note = null;
		bool forceUpdate = false;
		var cs = _cloudState;
		// The cloud release replaces the bundled one only for the same family and when
		// ChooseSource picks the cloud; its note and force flag come along with it.
		if (pid is int cp && cs?.Newest is { } newest && FirmwarePackage.FamilyOf(cs.Pid) == FirmwarePackage.FamilyOf(cp) &&
			FirmwarePackage.ChooseSource(false, false, available, newest.Version) == FirmwareSource.Cloud) {
			available = newest.Version; availableSource = "cloud"; note = newest.Note; forceUpdate = newest.ForceUpdate;
		}
		// Only a glasses that IS answering compares against what is offered: in boot mode
		// `current` is null and any version looks newer than nothing
		var level = pid is int && !boot ? FirmwarePackage.LevelFor(current, available, forceUpdate) : FirmwareUpdateLevel.Normal;

		var marker = FirmwareMarker.Load();
		var pendingReplug = false;
		var bootMode = boot;
		// The marker is read only while idle; during a run the progress is what gets reported.
		if (marker != null && !Busy) {
			var (mIncomplete, mNotReadSinceFlash, mPendingReplug) = MarkerStatus(marker, pid);
			// While an unfinished flash is still being checked, it is not reported yet.
			bool unknown_yet = _unfinishedPending && !_unfinishedChecked;
			if (mIncomplete && unknown_yet) mIncomplete = false;
			bootMode |= mIncomplete;
			pendingReplug = mNotReadSinceFlash;
			// MarkerStatus deletes a confirmed marker, and the file being gone is what drops it
			// from the result here. A marker for another family stays, so its target is still
			// reported.
			if (!mIncomplete && !mNotReadSinceFlash && !mPendingReplug && FirmwareMarker.Load() == null) marker = null;
		}
		if (bootMode) level = FirmwareUpdateLevel.Repair;
		var progress = _progress;
		// Example: boot mode with a marker at 2 attempts gives true; with 1 attempt, or with no
		// marker, it gives false.
		var retryable = bootMode && marker != null && marker.Attempts >= WebsiteAfterAttempts;
		// The model label is chosen from the family string alone: "09" gives one label, and any
		// other family gives the other.
		return new StateDto(pid, pid is int f ? (FirmwarePackage.FamilyOf(f) == "09" ? "P6S" : "P6SP") : null, boot, present.Count, current, bundledApp, level.ToString().ToLowerInvariant(),
			bootMode, marker?.Target, pendingReplug, _state.IsDeveloper, progress, available, availableSource, note,
			_cloud != null, cs?.CheckedUtc, retryable);
	}

	/// <summary>
	/// What the flash marker means for the device now present: the flash is incomplete, the
	/// runtime has not read the glasses since the flash, or the display firmware still has to be
	/// confirmed. A marker that the runtime's reading confirms is deleted here.
	/// </summary>
	private static (bool Incomplete, bool NotReadSinceFlash, bool PendingReplug) MarkerStatus(FirmwareMarker marker, int? pid) {
		// A "flashing" marker means incomplete whatever device is present.
		if (marker.State == "flashing") return (true, false, false);
		// No device, or a device of another family, leaves the marker as it is and reports
		// nothing.
		if (marker.State != "pending-replug" || pid is not int id || FirmwarePackage.FamilyOf(id) != FirmwarePackage.FamilyOf(marker.Pid))
			return (false, false, false);
		// The runtime's log is read by application pid: a boot pid is mapped to it by adding one.
		var appPid = FirmwarePackage.IsBootPid(marker.Pid) ? marker.Pid + 1 : marker.Pid;
		var reading = RuntimeFirmwareLog.Shared.Latest(appPid);
		// No runtime reading newer than the marker's start means the glasses have not been read
		// since the flash. That is reported as NotReadSinceFlash, which GetState shows as PendingReplug.
		if (reading?.ReadAt is not { } readAt || readAt.ToUniversalTime() <= marker.StartedUtc) return (false, true, false);
		// Read after the flash but showing a version other than the target: the flash counts as
		// incomplete.
		if (reading.Version != marker.Target) return (true, false, false);
		// A marker with a display write stays until ConfirmAfterReplugAsync has read the display
		// version.
		if (marker.Peripheral) return (false, false, true);
		HubLog.Write("firmware", $"{marker.Target} confirmed after a replug");
		// Deleting the marker is a side effect of this status query, so GetState and Preflight can
		// both remove a confirmed marker.
		FirmwareMarker.Delete();
		return (false, false, false);
	}

	/// <summary>
	/// Reads the glasses after a replug to settle what the flash marker still holds: an unfinished
	/// flash is checked once, a pending display write is confirmed or recorded as failed.
	/// </summary>
	private async Task ConfirmAfterReplugAsync(bool lastTry) {
		// Skipped while busy or while a session holds the glasses, and single-flight through
		// _confirming; a skipped call is not queued.
		if (Busy || _state.Health.SessionActive) return;
		if (Interlocked.Exchange(ref _confirming, 1) == 1) return;
		try {
			var present = Present();
			// Exactly one controller, in application mode, or nothing is read.
			if (present.Count != 1 || FirmwarePackage.IsBootPid(present[0].Pid)) return;
			var pid = present[0].Pid;
			var marker = FirmwareMarker.Load();
			if (marker == null) return;
			if (marker.State == "flashing") {
				// A "flashing" marker gets only the unfinished check, and at most one real answer
				// per plug.
				if (!_unfinishedChecked) await CheckUnfinishedAsync(marker, pid);
				return;
			}
			// Only an unanswered replug (MCU written, display class not yet) waits here
			if (!MarkerStatus(marker, pid).PendingReplug) return;
			var after = await LendAndReadAsync(pid);
			// The first failed read just returns; on the last try the marker is deleted and the
			// runtime's reading of the target is trusted instead.
			if (after.AppVersion is null) {
				if (!lastTry) {
					HubLog.Write("firmware", "could not read the glasses to confirm the update after the replug; trying once more");
					return; // the second try comes 18 s later
				}
				HubLog.Write("firmware", "could not read the glasses to confirm the update after the replug; going by the runtime's " + marker.Target);
				FirmwareMarker.Delete();
				return;
			}
			var display = FirmwareMarker.Verdict(marker.Target, marker.TargetDp, after.AppVersion, after.PeripheralVersion);
			HubLog.Write("firmware", $"after the late replug: app {after.AppVersion}, dp {after.PeripheralVersion ?? "?"}: {display}");
			if (display == "ok") { FirmwareMarker.Delete(); return; }
			// Failed: the marker keeps its target but says "flashing" again, so the repair re-arms.
			(marker with { State = "flashing" }).Save();
			var entry = new FirmwareHistoryEntry(DateTime.UtcNow, pid, marker.From, marker.Target,
				marker.TargetDp, marker.Peripheral, marker.Source, "failed", display,
				display == "display" ? after.PeripheralVersion : after.AppVersion, 0);
			FirmwareHistory.Append(entry);
			var item = FirmwareReport.Build(entry, null, AppVersion.Current);
			if (item != null) _ = ReportAsync(item);
		} finally { Interlocked.Exchange(ref _confirming, 0); }
	}

	/// <summary>
	/// Reads the glasses once for a "flashing" marker. It deletes the marker when the target was
	/// reached or the glasses were clearly written elsewhere; otherwise it leaves the marker in
	/// place.
	/// </summary>
	private async Task CheckUnfinishedAsync(FirmwareMarker marker, int pid) {
		if (_unfinishedChecked) return;
		var after = await LendAndReadAsync(pid);
		if (after.AppVersion is null) return; // not readable this time: tried again on the next check
		// Only a real answer counts as checked.
		_unfinishedChecked = true;
		var verdict = FirmwareMarker.Verdict(marker.Target, marker.TargetDp, after.AppVersion, after.PeripheralVersion);
		// A version that is neither the target nor the old one, with a written display firmware,
		// means the glasses were updated elsewhere.
		bool wrote_the_other;
		// Example: marker from 1.0 to 1.1. Glasses now at 1.2 with a written display firmware
		// count as written elsewhere; glasses at 1.0 with a blank display stay unfinished.
		if (after.AppVersion != marker.Target && after.AppVersion != marker.From
			&& after.PeripheralVersion is { } p && p != FirmwarePackage.BlankDisplay) {
			wrote_the_other = true;
		} else {
			wrote_the_other = false;
		}
		HubLog.Write("firmware", $"unfinished update to {marker.Target}: the glasses have app {after.AppVersion}, dp {after.PeripheralVersion ?? "?"}" +
			(verdict == "ok" || wrote_the_other ? ": done elsewhere, the marker goes" : ": still unfinished"));
		if (verdict != "ok" && !wrote_the_other) return;
		FirmwareMarker.Delete();
		// The history entry has source "elsewhere" and records what the glasses now have as the
		// target.
		FirmwareHistory.Append(new FirmwareHistoryEntry(DateTime.UtcNow, pid, marker.From,
			after.AppVersion, after.PeripheralVersion, true, "elsewhere", "done", "ok",
			after.AppVersion, 0));
	}

	// --- The website's updater, between the page taking the glasses and giving them back.

	public void OnPageTookGlasses() {
		// Each take sets the flag, but only the first opens a session, recording the runtime's app
		// version from before the page acts.
		_pageHolds = true;
		if (_pageSession != null) return;
		var device = Present().FirstOrDefault();
		if (device == null) return;
		var appPid = FirmwarePackage.IsBootPid(device.Pid) ? device.Pid + 1 : device.Pid;
		_pageSession = new PageSession(device.Pid, RuntimeFirmwareLog.Shared.Latest(appPid)?.Version, DateTime.UtcNow);
		HubLog.Write("firmware", "a page has the glasses (firmware " + (_pageSession.AppBefore ?? "?") + ")");
	}

	public void OnPageReturnedGlasses() {
		// Health changes other than "no-glasses" land here again and again; the flag makes repeats
		// do nothing until the page takes the glasses again.
		if (!_pageHolds) return;
		_pageHolds = false;
		if (_pageSession != null) _ = CheckAfterWebsiteAsync();
	}

	private async Task CheckAfterWebsiteAsync() {
		// Single-flight through _websiteChecking; the finally resets it and refreshes health
		// whichever way the check ended.
		if (Interlocked.Exchange(ref _websiteChecking, 1) == 1) return;
		try {
			if (_pageHolds) return;
			var session = _pageSession;
			if (session is null || Busy) return;
			var present = Present();
			if (present.Count != 1) return;
			var pid = present[0].Pid;
			// Back in boot mode: a failed history entry, the session is closed, and no marker is
			// written.
			if (FirmwarePackage.IsBootPid(pid)) {
				_pageSession = null;
				HubLog.Write("firmware", "the glasses came back from the page in boot mode");
				FirmwareHistory.Append(new FirmwareHistoryEntry(DateTime.UtcNow, pid, session.AppBefore, null, null,
					false, "website", "failed", "boot", null, Math.Round((DateTime.UtcNow - session.SinceUtc).TotalSeconds, 1)));
				return;
			}
			var marker = FirmwareMarker.Load();
			// Waits up to VerifyWait for a runtime reading newer than the session start; null when
			// none came.
			var runtimeVersion = await WaitRuntimeVersionAsync(pid, session.SinceUtc, CancellationToken.None).ConfigureAwait(false);
			// The page took the glasses again during the wait: the session stays open for the next
			// return.
			if (_pageHolds) return;
			// Nothing changed and nothing is pending: no need to read the glasses.
			if (marker == null && runtimeVersion != null && runtimeVersion == session.AppBefore) {
				_pageSession = null;
				return;
			}
			// The session stays open here, so the next plug or return tries again.
			if (Busy || _state.Health.SessionActive) return;
			// Cleared before the read, so a read that fails is not tried again for this session.
			_pageSession = null;
			var after = await LendAndReadAsync(pid).ConfigureAwait(false);
			if (after.AppVersion == null) {
				HubLog.Write("firmware", "could not read the glasses after the page gave them back");
				return;
			}
			// Only a blank display version counts as not ok; an unknown (null) display version
			// passes.
			var displayOk = after.PeripheralVersion != FirmwarePackage.BlankDisplay;
			var changed = after.AppVersion != session.AppBefore;
			HubLog.Write("firmware", $"after the page: app {session.AppBefore ?? "?"} -> {after.AppVersion}, dp {after.PeripheralVersion ?? "?"}");
			if (!displayOk) {
				(marker ?? new FirmwareMarker(pid, session.AppBefore, after.AppVersion, null, true, "website", "flashing", DateTime.UtcNow, 1)).Save();
			} else if (changed && marker != null) {
				HubLog.Write("firmware", "the website finished what Liquid could not (" + marker.Target + "): now " + after.AppVersion);
				FirmwareMarker.Delete();
			}
			// History is written only when the version changed or the display is blank; a visit
			// that changed nothing leaves no entry.
			if (changed || !displayOk) {
				FirmwareHistory.Append(new FirmwareHistoryEntry(DateTime.UtcNow, pid, session.AppBefore, after.AppVersion, null,
					true, "website", displayOk ? "done" : "failed", displayOk ? "ok" : "display", after.PeripheralVersion,
					Math.Round((DateTime.UtcNow - session.SinceUtc).TotalSeconds, 1)));
			}
		} catch (Exception e) {
			HubLog.Write("firmware", "checking after the page failed: " + e.Message);
		} finally {
			Interlocked.Exchange(ref _websiteChecking, 0);
			_state.Health.Refresh();
		}
	}

	private async Task ConfirmSoonAsync() {
		// An unfinished flash is checked sooner than a plain replug.
		bool unfinished = !_unfinishedChecked && FirmwareMarker.Load() is { State: "flashing" };
		// Set before the delay so GetState hides the incomplete state while the check is pending.
		if (unfinished) _unfinishedPending = true;
		try {
			await Task.Delay(TimeSpan.FromSeconds(unfinished ? 3 : 12)).ConfigureAwait(false);
			await ConfirmAfterReplugAsync(false).ConfigureAwait(false);
			await Task.Delay(TimeSpan.FromSeconds(18)).ConfigureAwait(false);
			await ConfirmAfterReplugAsync(true).ConfigureAwait(false);
		} catch (Exception e) {
			HubLog.Write("firmware", $"confirming after the replug failed: {e.Message}");
		} finally {
			if (unfinished) _unfinishedPending = false;
		}
	}

	// -----------------------------------------------------------------------------------

	[JsonRpcMethod("firmware.update")]
	public async Task<string?> Update(string source = "bundled", string? folder = null) {
		// Returns null once the run has started, or a refusal code. Local folders need developer
		// mode, and test images are allowed only for them.
		var local = source == "local";
		if (local && !_state.IsDeveloper) return "not-developer";
		var localFolder = local ? folder : null;
		if (Busy || (_state.Recovery?.IsRecovering ?? false)) return "busy";
		// If the only obstacle is this program's own XR, it is ended first, then the session is
		// polled every 250 ms, 20 times, for up to 5 s. The busy and preflight checks then run
		// again.
		if (Preflight(localFolder, local) == "in-xr") {
			var page = _state.CheckContext.LinkXrPage();
			if (page != null) {
				HubLog.Write("firmware", $"Liquid's own XR is on ({page}): leaving it for the update");
				try { await _state.CheckContext.EndLinkXrAsync(CancellationToken.None).ConfigureAwait(false); }
				catch { }
				for (var i = 0; i < 20 && _state.Health.SessionActive; i++) {
					await Task.Delay(250).ConfigureAwait(false);
					_state.Health.Refresh();
				}
			}
		}
		if (Busy || (_state.Recovery?.IsRecovering ?? false)) return "busy";
		var refusal = Preflight(localFolder, local);
		if (refusal != null) {
			HubLog.Write("firmware", "update refused: " + refusal);
			return refusal;
		}
		// Same lock order as LendAndReadAsync (runtime gate, then _gate). Setting "preparing"
		// inside both locks makes Busy true, so a concurrent read or update backs off.
		lock (_state.RuntimeOperationGate) {
			lock (_gate) {
				if (Busy || (_state.Recovery?.IsRecovering ?? false)) return "busy";
				_progress = new Progress("preparing", null, 0, false, null, null, null);
			}
		}
		// The notification goes out after the locks are released.
		SetProgress(_progress);
		var cts = new CancellationTokenSource();
		_run = cts;
		// The run goes on in the background; any exception ends it as failed with "internal".
		_ = Task.Run(async () => {
			try { await RunAsync(localFolder, local, cts.Token); }
			catch (Exception e) {
				HubLog.Write("firmware", "update crashed: " + e);
				Finish("failed", "internal", null);
			}
		});
		return null;
	}

	[JsonRpcMethod("firmware.cancel")]
	public bool Cancel() {
		Process? child;
		lock (_gate) {
			if (!_progress.CanCancel) return false;
			child = _child;
		}
		try {
			child?.StandardInput.WriteLine("cancel");
			child?.StandardInput.Flush();
			return child != null;
		} catch { return false; }
	}

	[JsonRpcMethod("firmware.dismiss")]
	public void Dismiss() {
		// Only a finished result is cleared; a running step is left alone.
		if (_progress.Step is "done" or "failed") SetProgress(Progress.Idle);
	}

	/// <summary>
	/// Refusals come in this order: no glasses, several of one family, bad files or no image, XR,
	/// page, battery. It returns null when the update may go ahead.
	/// </summary>
	private string? Preflight(string? localFolder, bool allowTest) {
		var present = Present();
		if (present.Count == 0) return "no-glasses";
		var pid = present[0].Pid;
		// Two controllers of the same family cannot be told apart by pid, so the update is
		// refused.
		if (present.Count(d => FirmwarePackage.FamilyOf(d.Pid) == FirmwarePackage.FamilyOf(pid)) > 1) return "several";
		var marker = FirmwareMarker.Load();
		// A boot pid or an incomplete marker makes this a repair; checking the marker can also
		// delete a confirmed one.
		var repair = FirmwarePackage.IsBootPid(pid) || marker != null && MarkerStatus(marker, pid).Incomplete;
		var (dir, _, bundled, download) = ChooseSource(pid, localFolder, repair);
		// When the release is still to be downloaded, no files exist to check yet; RunAsync deals
		// with a failed download.
		if (download == null) {
			var package = FirmwarePackage.Scan(dir);
			if (bundled) {
				var mismatch = package.VerifyManifest();
				if (mismatch != null) {
					HubLog.Write("firmware", "bundled firmware does not match its manifest: " + mismatch);
					return "files";
				}
			}
			// allowTest also lets test images count, and only local runs pass it.
			if (package.AppsFor(pid, allowTest).Count == 0) return "no-image";
		}
		if (_state.Health.Current.Code == "app-in-xr") return "app-in-xr";
		if (_state.Health.SessionActive || _state.Health.Current.Code == "in-xr") return "in-xr";
		if (_pageHolds || _state.Health.Current.Code == "page-glasses") return "page";
		var power = _state.Host.GetPowerInfo();
		// Example: on battery at 15% the update is refused; on AC power, with no battery, or with
		// an unknown percentage it goes ahead.
		if (power.HasBattery && !power.OnAcPower && power.BatteryPercent is int percent && percent < 20) return "battery";
		return null;
	}

	/// <summary>
	/// The whole update: choose and fetch the files, stop the runtime, read versions, maybe wait
	/// for a replug first, flash, wait for the replug, read again, and decide. Every exit goes
	/// through Finish, and the finally gives the glasses back to the runtime.
	/// </summary>
	private async Task RunAsync(string? localFolder, bool allowTest, CancellationToken ct) {
		var present = Present();
		if (present.Count == 0) { Finish("failed", "no-glasses", null); return; }
		var pid = present[0].Pid;
		var marker = FirmwareMarker.Load();
		var repair = FirmwarePackage.IsBootPid(pid) || marker != null && MarkerStatus(marker, pid).Incomplete;
		var (dir, source, _, download) = ChooseSource(pid, localFolder, repair);
		// A failed download forces a fresh cloud check and uses its folder when it holds the same
		// version.
		if (download != null && _cloud != null) {
			SetProgress(new Progress("downloading", null, 0, false, null, null, download.Version));
			var downloaded = await _cloud.DownloadAsync(download, ct);
			if (downloaded == null) {
				await CheckCloudAsync(true, ct);
				if (_cloudState is { Dir: { } cloudDir, Newest: { } newest } && newest.Version == download.Version)
					downloaded = cloudDir;
			}
			if (downloaded != null) {
				dir = downloaded;
				source = "cloud";
				var cs = _cloudState;
				if (cs != null) _cloudState = cs with { Dir = downloaded };
			} else {
				var glasses = RuntimeFirmwareLog.Shared.Latest(pid)?.Version;
				var bundled = FirmwarePackage.Scan(BundledDir).AppsFor(pid, false).FirstOrDefault()?.Version;
				HubLog.Write("firmware", $"could not download {download.Version}; bundled {bundled ?? "none"}, glasses {glasses ?? "?"}");
				// The bundled package only stands in when it is newer than the glasses.
				if (bundled == null || glasses != null && FirmwareUpdates.Compare(bundled, glasses) <= 0) {
					Finish("failed", "network", null);
					return;
				}
			}
		}

		var package = FirmwarePackage.Scan(dir);
		HubLog.Write("firmware", $"update starts: pid 0x{pid:X4}, {(source == "local" ? "local " + localFolder : source)}{(repair ? ", repair" : "")}");
		_info = new RunInfo { Pid = pid, Source = repair && source == "bundled" ? "bundled-repair" : source, Started = DateTime.UtcNow };
		_writingAgain = false;
		// The runtime is paused and stopped so the child can open the glasses; the finally
		// unpauses it if it is still paused.
		RuntimeConnection.Instance.SetPaused(true);
		try {
			await RuntimeRestart.StopAsync(_state.Host, ct);
			string? fromApp = null;
			string? fromDp = null;
			FirmwarePlan? plan = null;
			// At most two passes; the second happens only after a replug-first.
			for (var pass = 0; pass < 2; pass++) {
				var info = await RunChildAsync(["--firmware-info", "--pid", pid.ToString("X4")], null, ct);
				// On the second pass a failed info read gets up to ten more tries through
				// ReadVersionsAsync. If that sees an unplug, the first result stays.
				if (pass > 0 && info.Error is not (null or 0))
					info = (await ReadVersionsAsync(pid, ct)).GetValueOrDefault(info);
				fromApp = info.AppVersion;
				fromDp = info.PeripheralVersion;
				if (info.Error is int error && error != 0) {
					HubLog.Write("firmware", $"cannot open the glasses: {error} {info.Message}");
					Finish("failed", "open", null);
					return;
				}
				// An empty display version is passed as null.
				plan = package.Plan(pid, string.IsNullOrEmpty(fromDp) ? null : fromDp, allowTest, repair);
				if (plan == null) { Finish("failed", "no-image", null); return; }
				// No replug is needed, so planning is done.
				if (!(plan.Peripheral ? _flashedThisPowerCycle : _dpWrittenThisPowerCycle)) break;

				// Written once already in this power cycle: the glasses need a replug first.
				HubLog.Write("firmware", plan.Peripheral
					? "the display firmware is to be written but the glasses were flashed since they were plugged in: asking for a replug first"
					: "the display firmware was written since the glasses were plugged in: asking for a replug before flashing again");
				SetProgress(new Progress("replug-first", null, 0, false, null, null, plan.TargetApp));
				if (!await WaitReplugAsync(pid, ct)) {
					Finish("failed", "replug-first", null);
					return;
				}
				_dpWrittenThisPowerCycle = _flashedThisPowerCycle = false;
				await Task.Delay(TimeSpan.FromSeconds(2), ct);
				var family = FirmwarePackage.FamilyOf(pid);
				// Waits up to about 10 s for exactly one controller of the family; its pid may now
				// be the boot pid.
				for (var i = 0; i < 10; i++) {
					var back = Present().Where(d => FirmwarePackage.FamilyOf(d.Pid) == family).ToList();
					if (back.Count == 1) { pid = back[0].Pid; break; }
					await Task.Delay(TimeSpan.FromSeconds(1), ct);
				}
				repair |= FirmwarePackage.IsBootPid(pid);
				HubLog.Write("firmware", $"replugged: the glasses are back as 0x{pid:X4}");
			}

			HubLog.Write("firmware", $"plan: app {fromApp ?? "?"} -> {plan!.TargetApp}, dp {fromDp ?? "?"} -> {plan.TargetDp ?? "(kept)"}, files {string.Join(", ", plan.Files.Select(f => f.Name))}");
			if (_info != null) {
				_info.Pid = pid;
				_info.From = fromApp;
				_info.FromDp = fromDp;
				_info.Target = plan.TargetApp;
				_info.TargetDp = plan.TargetDp;
				_info.Peripheral = plan.Peripheral;
			}
			if (_info != null) _state.Analytics?.Event("firmware:update_start", RunProps(_info), isError: false);

			// Only a local folder makes the marker say "local"; cloud runs are marked "bundled".
			var markerSource = localFolder == null ? "bundled" : "local";
			while (true) {
				var started = DateTime.UtcNow;
				// Counted from the marker found at the start: a marker with 1 attempt makes this
				// 2, no marker makes it 1. It is not reloaded, so later rounds of this loop keep
				// the same count.
				var attempts = (marker?.Attempts ?? 0) + 1;
				// Saved before the child runs, so a crash or unplug mid-flash leaves a "flashing"
				// marker behind.
				new FirmwareMarker(pid, fromApp, plan.TargetApp, plan.TargetDp, plan.Peripheral, markerSource, "flashing", started, attempts).Save();
				ChildResult flash = default;
				for (var run = 1; run <= 2; run++) {
					SetProgress(new Progress("flashing", "transfer", 0, true, null, null, plan.TargetApp));
					var args = new List<string> { "--firmware-flash", "--pid", pid.ToString("X4") };
					if (allowTest) args.Add("--allow-test");
					args.AddRange(plan.Files.Select(f => f.Path));
					// Set before the child runs, so even a failed write counts for this power
					// cycle.
					_flashedThisPowerCycle = true;
					_dpWrittenThisPowerCycle |= plan.Peripheral;
					// Runs with CancellationToken.None: cancelling goes through Cancel's stdin
					// line, not through ct.
					flash = await RunChildAsync(args, OnFlashLine, CancellationToken.None);
					if (flash.Error == 0) break;
					// A failure in the MCU phases is retried once, without a replug.
					var failedPhase = flash.FailedPhase ?? -1;
					// A failure with no phase (-1), or in transfer or verify, counts as an MCU
					// failure.
					var mcuPhase = failedPhase is -1 or GfuNative.PhaseTransfer or GfuNative.PhaseVerify;
					// No retry after a cancel, a failure outside the MCU phases, a plan that
					// writes the display, or the second run.
					if (flash.Error == FirmwareFlash.Cancelled || !mcuPhase || plan.Peripheral || run == 2) break;
					HubLog.Write("firmware", $"flash failed in the MCU phase ({flash.Error}); retrying without a replug");
				}
				// A child that rejected the files and wrote nothing puts back the marker from
				// before the run, or deletes the one saved for this run.
				if (flash.Error != 0 && flash.FailedPhase == -1
					&& (flash.Message?.StartsWith("rejected", StringComparison.Ordinal) ?? false)) {
					// The files were refused before anything was written: the earlier marker stands.
					if (marker != null) marker.Save();
					else FirmwareMarker.Delete();
					Finish("failed", "no-image", null);
					return;
				}
				if (flash.Error != 0) {
					var cancelled = flash.Error == FirmwareFlash.Cancelled;
					Finish("failed", cancelled ? "cancelled" : "flash", flash.FailedPhase is int phase ? PhaseName(phase) : null);
					return;
				}

				var appPid = FirmwarePackage.IsBootPid(pid) ? pid + 1 : pid;
				var alreadyGone = false;
				ChildResult after;
				while (true) {
					// Saved on each round, so a replug that never comes leaves "pending-replug"
					// for ConfirmAfterReplugAsync.
					new FirmwareMarker(pid, fromApp, plan.TargetApp, plan.TargetDp, plan.Peripheral, markerSource, "pending-replug", started, attempts).Save();
					SetProgress(new Progress("replug", null, 100, false, null, null, plan.TargetApp));
					// alreadyGone is true when the last read saw an unplug, so the glasses' return
					// counts without another departure.
					var replugged = await WaitReplugAsync(pid, ct, alreadyGone);
					HubLog.Write("firmware", replugged
						? "glasses replugged"
						: $"no replug within {ReplugWait.TotalMinutes} min: handing the glasses back, it takes effect on the next replug");
					// No replug in time: the runtime gets the glasses back, the run ends done with
					// "replug-later", and the pending marker stays.
					if (!replugged) {
						RuntimeConnection.Instance.SetPaused(false);
						var manifest = _state.CheckContext.Runtime.Viture?.ManifestPath;
						if (manifest != null) _ = RuntimeConnection.Instance.EnsureAsync(manifest, TimeSpan.FromSeconds(20));
						Finish("done", "replug-later", plan.TargetApp);
						return;
					}
					SetProgress(new Progress("verifying", null, 100, false, null, null, plan.TargetApp));
					var read = await ReadVersionsAsync(appPid, ct);
					// A null read means the glasses were unplugged during it, so the loop waits
					// for them again.
					if (read is { } value) { after = value; break; }
					HubLog.Write("firmware", "the glasses were unplugged while being checked: checking again once they are back");
					alreadyGone = true;
				}

				// A boot-mode repair rewrote only the MCU. When the display also needs an update,
				// the next round writes it with the application pid, under a new marker.
				if (!plan.Peripheral && FirmwarePackage.IsBootPid(pid) && after.AppVersion == plan.TargetApp && after.PeripheralVersion != null) {
					var dpPlan = package.Plan(appPid, after.PeripheralVersion, allowTest, false);
					if (dpPlan is { Peripheral: true }) {
						HubLog.Write("firmware", $"repaired in boot mode, the display firmware is still {after.PeripheralVersion}: writing {dpPlan.TargetDp} now");
						pid = appPid;
						plan = dpPlan;
						if (_info != null) {
							_info.Pid = pid;
							_info.TargetDp = plan.TargetDp;
							_info.Peripheral = true;
						}
						continue;
					}
				}
				// The display still failed the verdict: one more display write, allowed once per
				// run by _writingAgain.
				if (!_writingAgain && after.AppVersion != null
					&& FirmwareMarker.Verdict(plan.TargetApp, plan.TargetDp, after.AppVersion, after.PeripheralVersion) == "display") {
					var again = package.Plan(appPid, after.PeripheralVersion, allowTest, true);
					if (again is { Peripheral: true }) {
						HubLog.Write("firmware", $"after the replug: app {after.AppVersion}, dp {after.PeripheralVersion ?? "?"}; writing the display firmware once more");
						_writingAgain = true;
						pid = appPid;
						plan = again;
						if (_info != null) {
							_info.Pid = pid;
							_info.TargetDp = plan.TargetDp;
							_info.Peripheral = true;
						}
						continue;
					}
				}

				// The glasses go back to the runtime before the verdict, since the unreadable case
				// below needs the runtime's reading.
				RuntimeConnection.Instance.SetPaused(false);
				var manifestPath = _state.CheckContext.Runtime.Viture?.ManifestPath;
				if (manifestPath != null) _ = RuntimeConnection.Instance.EnsureAsync(manifestPath, TimeSpan.FromSeconds(20));
				// Example: the runtime reads the target and no display was written: done and
				// marker gone. No reading, or the target with a display write: done "unverified",
				// marker kept. Any other version: failed "mismatch".
				if (after.AppVersion == null) {
					// Not readable by the child: go by what the runtime reads once it has the glasses back.
					var runtimeVersion = await WaitRuntimeVersionAsync(appPid, started, ct);
					if (runtimeVersion == plan.TargetApp && !plan.Peripheral) {
						FirmwareMarker.Delete();
						Finish("done", "ok", runtimeVersion);
						return;
					}
					if (runtimeVersion == null || runtimeVersion == plan.TargetApp) {
						HubLog.Write("firmware", "could not read the glasses after the replug; the marker stays");
						Finish("done", "unverified", plan.TargetApp);
						return;
					}
					HubLog.Write("firmware", "version after the replug is " + runtimeVersion + ", expected " + plan.TargetApp);
					Finish("failed", "mismatch", runtimeVersion);
					return;
				}

				var verdict = FirmwareMarker.Verdict(plan.TargetApp, plan.TargetDp, after.AppVersion, after.PeripheralVersion);
				// The child's reading is noted in the runtime's log for this pid.
				RuntimeFirmwareLog.Shared.Note(appPid, after.AppVersion);
				HubLog.Write("firmware", "after the replug: app " + after.AppVersion + ", dp " + (after.PeripheralVersion ?? "?"));
				if (verdict == "ok") {
					FirmwareMarker.Delete();
					HubLog.Write("firmware", "update confirmed: " + after.AppVersion);
					// Captured before Finish, which sets _info to null.
					var runSource = _info?.Source ?? "bundled";
					var runFrom = _info?.From;
					var dpRetry = _writingAgain;
					Finish("done", "ok", after.AppVersion);
					_ = WatchForRevertAsync(appPid, after.AppVersion, runFrom, runSource, dpRetry, DateTime.UtcNow);
				} else {
					// A failed verdict re-arms the repair: the marker says "flashing" with the
					// display flag set whatever the plan was.
					new FirmwareMarker(pid, fromApp, plan.TargetApp, plan.TargetDp, true, markerSource, "flashing", started, attempts).Save();
					Finish("failed", verdict, verdict == "display" ? after.PeripheralVersion : after.AppVersion);
				}
				return;
			}
		} finally {
			// Waits for any child still registered before the runtime is resumed.
			await WaitChildExitAsync();
			if (RuntimeConnection.Instance.Paused) RuntimeConnection.Instance.SetPaused(false);
			_state.Health.Refresh();
		}
	}

	/// <summary>
	/// How long after a confirmed update the runtime's log is watched for a revert.
	/// </summary>
	private static readonly TimeSpan RevertWatch = TimeSpan.FromSeconds(90);

	// After a confirmed update, the runtime's log is watched for a while: glasses that go back to
	// another version are recorded as a failed update.
	private async Task WatchForRevertAsync(int appPid, string target, string? from, string source, bool dpRetry, DateTime doneUtc) {
		try {
			// Polls every 2 s, about 45 checks within RevertWatch; it stops early when an update
			// starts.
			while (DateTime.UtcNow - doneUtc < RevertWatch) {
				await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
				if (Busy) return; // another update is running
				// RevertedTo decides from the latest reading, the target and the confirmation
				// time; null means no revert seen.
				var to = RuntimeFirmwareLog.RevertedTo(RuntimeFirmwareLog.Shared.Latest(appPid), target, doneUtc);
				if (to == null) continue;
				var after = Math.Round((DateTime.UtcNow - doneUtc).TotalSeconds, 1);
				HubLog.Write("firmware", $"the glasses are back at {to} {after} s after the update to {target} was confirmed");
				FirmwareHistory.Append(new FirmwareHistoryEntry(DateTime.UtcNow, appPid, from, target,
					TargetDp: null, Peripheral: false, source, "failed", "reverted", to, after));
				_state.Analytics?.Event("firmware:update_reverted", new JsonObject {
					["source"] = source == "bundled-repair" ? "bundled" : source,
					["from"] = from, ["to"] = target, ["reverted_to"] = to, ["after_s"] = (int)after,
					["has_dp_retry"] = dpRetry,
				}, isError: true);
				// Only while idle: a running update owns the progress.
				if (!Busy) SetProgress(new Progress("failed", null, 0, false, "reverted", to, target));
				_state.Health.Refresh();
				return;
			}
		} catch (Exception e) { HubLog.Write("firmware", $"watching for a revert failed: {e.Message}"); }
	}

	/// <summary>
	/// Sends to the hosts chosen for the build mode and the last cloud host; with no hosts or no
	/// cloud client nothing is sent. Failures are logged, not thrown.
	/// </summary>
	private async Task ReportAsync(FirmwareCloudClient.ReportItem? item) {
		if (_cloud == null) return;
		var mode = FirmwareReport.Mode(LinkPaths.IsDeveloperBuild);
		var hosts = FirmwareReport.Hosts(mode, _cloudState?.Host);
		if (hosts.Count == 0) return;
		try {
			var delivered = await _cloud.ReportAsync(item, hosts, CancellationToken.None).ConfigureAwait(false);
			if (delivered > 0) HubLog.Write("firmware", $"reported {delivered} update result(s) ({mode})");
			else if (item != null) HubLog.Write("firmware", $"could not report the update result ({mode}); kept for later");
		} catch (Exception e) { HubLog.Write("firmware", $"report failed: {e.Message}"); }
	}

	/// <summary>
	/// Controllers only: interface entries and other devices of the vendor are filtered out.
	/// </summary>
	private List<UsbDeviceInfo> Present() =>
		VitureDevices().Where(IsController).ToList();

	// A controller PID on the device itself, not on one of its interfaces.
	private static bool IsController(UsbDeviceInfo d) =>
		Array.Exists(s_pids, p => p == d.Pid) && !d.InstanceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Any enumeration error gives an empty list, so callers see no glasses.
	/// </summary>
	private List<UsbDeviceInfo> VitureDevices() {
		try { return _state.Host.GetUsbDevices().Where(d => d.Vid == VitureVid && d.Present).ToList(); }
		catch { return new(); }
	}

	// -----------------------------------------------------------------------------------
	private void Finish(string step, string result, string? detail) {
		HubLog.Write("firmware", $"update {step}: {result}" + (detail == null ? "" : $" {detail}"));
		// A failed run counts as checked, so a replug does not re-read the "flashing" marker until
		// the next unplug.
		if (step == "failed") _unfinishedChecked = true;
		var target = _progress.Target;
		if (_info != null) {
			var entry = new FirmwareHistoryEntry(DateTime.UtcNow, _info.Pid, _info.From, _info.Target ?? target, _info.TargetDp,
				_info.Peripheral, _info.Source, step, result, detail,
				Math.Round((DateTime.UtcNow - _info.Started).TotalSeconds, 1));
			FirmwareHistory.Append(entry);
			var item = FirmwareReport.Build(entry, _info.FromDp, AppVersion.Current);
			if (item != null) _ = ReportAsync(item);
			var props = RunProps(_info);
			props["result"] = result; props["step"] = step;
			props["duration_s"] = (int)entry.Seconds; props["has_dp_retry"] = _writingAgain;
			_state.Analytics?.Event("firmware:update_end", props, isError: step != "done");
			_info = null;
		}
		// The shown target falls back to the detail when no target was set.
		SetProgress(new Progress(step, null, step == "done" ? 100 : 0, false, result, detail, target ?? detail));
	}

	/// <summary>One status line of the flash, shown as progress.</summary>
	private void OnFlashLine(JsonElement e) {
		// Only "status" lines move the progress; a missing property throws and RunChildAsync's
		// handler drops the line.
		if (e.GetProperty("type").GetString() != "status") return;
		var phase = e.GetProperty("phase").GetInt32();
		var overall = e.GetProperty("overall").GetInt32();
		// Phases 9-11 are not shown.
		if (phase is >= GfuNative.PhaseDone and <= GfuNative.PhaseCancelled) return;
		var target = _progress.Target;
		// Cancel is offered only during the transfer and verify phases; the target is carried over
		// from the current progress.
		SetProgress(new Progress("flashing", PhaseName(phase), overall,
			phase is GfuNative.PhaseTransfer or GfuNative.PhaseVerify, null, null, target));
	}

	private static string PhaseName(int phase) => phase switch {
		GfuNative.PhaseTransfer => "transfer",
		GfuNative.PhaseVerify => "verify",
		GfuNative.PhasePeripheral => "peripheral",
		_ => "other",
	};

	/// <summary>
	/// Runs this executable again as a child with the given arguments. Progress comes through a
	/// file (`--out`), not the stdout pipe.
	/// </summary>
	private async Task<ChildResult> RunChildAsync(IReadOnlyList<string> args, Action<JsonElement>? onLine, CancellationToken ct) {
		// The output file sits in the marker's folder, named by process id and ticks so runs do
		// not collide; the finally deletes it.
		var logDir = Path.GetDirectoryName(FirmwareMarker.DefaultPath)!;
		Directory.CreateDirectory(logDir);
		var outPath = Path.Combine(logDir, $"flash-{Environment.ProcessId}-{DateTime.UtcNow.Ticks}.jsonl");

		var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false,
			RedirectStandardInput = true, CreateNoWindow = true };
		foreach (var a in args) psi.ArgumentList.Add(a);
		psi.ArgumentList.Add("--out");
		psi.ArgumentList.Add(outPath);

		// The child is registered under _gate, so Cancel can reach it.
		using var p = Process.Start(psi) ?? throw new InvalidOperationException("cannot start the firmware process");
		lock (_gate) _child = p;
		var r = new ChildResult();
		long pos = 0;
		var pending = new StringBuilder();
		// Reads only the bytes added since pos, and keeps an unfinished last line in pending for
		// the next drain.
		void Drain() {
			if (!File.Exists(outPath)) return;
			using var fs = new FileStream(outPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			if (fs.Length <= pos) return;
			fs.Position = pos;
			var buf = new byte[fs.Length - pos];
			var n = fs.Read(buf, 0, buf.Length);
			pos += n;
			pending.Append(Encoding.UTF8.GetString(buf, 0, n));
			string text = pending.ToString();
			int nl;
			// Example: "a\nb" handles "a" and keeps "b" until its newline arrives.
			while ((nl = text.IndexOf('\n')) >= 0) { HandleLine(text[..nl]); text = text[(nl + 1)..]; }
			pending.Clear().Append(text);
		}
		void HandleLine(string line) {
			try {
				// Lines that are not JSON objects with a "type" are skipped; bad lines are dropped
				// by the catch below.
				var e = JsonDocument.Parse(line).RootElement.Clone();
				if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("type", out var type)) return;
				switch (type.GetString()) {
				case "info":
					r.AppVersion = Blank(e.GetProperty("appVersion").GetString());
					r.PeripheralVersion = Blank(e.GetProperty("peripheralVersion").GetString());
					break;
				case "done":
					r.Error = e.GetProperty("error").GetInt32();
					if (e.TryGetProperty("failedPhase", out var failedPhase)) r.FailedPhase = failedPhase.GetInt32();
					if (e.TryGetProperty("message", out var message)) r.Message = message.GetString();
					break;
				}
				// Every parsed line with a type goes to onLine, including info and done lines.
				onLine?.Invoke(e);
			} catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { }
		}

		try {
			// Polls every 100 ms until exit; an IOException while the child writes is skipped and
			// read on the next drain.
			while (!p.HasExited) { try { Drain(); } catch (IOException) { } await Task.Delay(100, CancellationToken.None); }
			// A last drain after exit picks up lines written just before the child ended.
			try { Drain(); } catch (IOException) { }
			// With no "done" line, exit code 0 gives 0 and any other code gives -99.
			r.Error ??= p.ExitCode == 0 ? 0 : -99;
		} finally {
			lock (_gate) _child = null;
			try { File.Delete(outPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
		return r;
	}

	private async Task WaitChildExitAsync() {
		// Waits for any child still registered.
		Process? p; lock (_gate) p = _child;
		if (p is not null) await p.WaitForExitAsync();
	}

	// The child reports "" for a version it could not read.
	private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

	// -----------------------------------------------------------------------------------
	/// <summary>
	/// Waits for the glasses to leave and come back, steady for a moment. Other devices of the
	/// vendor that vanished with them and came back first are shown as a partial replug.
	/// </summary>
	private async Task<bool> WaitReplugAsync(int pid, CancellationToken ct, bool alreadyGone = false) {
		var family = FirmwarePackage.FamilyOf(pid);
		var gone = alreadyGone;
		DateTime? partialSince = null;
		DateTime? hereSince = null;
		using var watch = _state.Host.WatchUsb(c => {
			// The event catches an unplug that falls between two 500 ms polls.
			if (c.Vid == VitureVid && FirmwarePackage.FamilyOf(c.Pid) == family && !c.Arrived) gone = true;
		});
		// Snapshot of the vendor's other devices (no controller family) taken at the start.
		var others = VitureDevices().Where(d => FirmwarePackage.FamilyOf(d.Pid) == null).Select(d => d.Pid).ToHashSet();
		var vanished = new HashSet<int>();
		try {
			var until = DateTime.UtcNow + ReplugWait;
			while (DateTime.UtcNow < until && !ct.IsCancellationRequested) {
				var devices = VitureDevices();
				if (!devices.Any(d => IsController(d) && FirmwarePackage.FamilyOf(d.Pid) == family)) {
					gone = true;
					hereSince = null;
				} else if (gone) {
					var now = DateTime.UtcNow;
					// The glasses count as back only after ReplugSteady of continuous presence;
					// any poll without them restarts the clock.
					hereSince ??= DateTime.UtcNow;
					if (now - hereSince.Value >= ReplugSteady) return true;
				}
				var pids = devices.Select(d => d.Pid).ToHashSet();
				// Other devices that went missing after the glasses left are remembered.
				if (gone) vanished.UnionWith(others.Where(p => !pids.Contains(p)));
				// Partial means the glasses have left and one of those remembered devices is
				// present again.
				var partial = gone && vanished.Any(pids.Contains);
				partialSince = partial ? partialSince ?? DateTime.UtcNow : null;
				// Example: partial for 8 s or more shows "partial"; otherwise "unplugged" once the
				// glasses have gone, and no phase before that.
				SetReplugPhase(partialSince is { } since && DateTime.UtcNow - since >= PartialWait
					? "partial"
					: gone ? "unplugged" : null);
				await Task.Delay(500, ct).ConfigureAwait(false);
			}
			return false;
		} finally {
			// The phase is cleared however the wait ends.
			SetReplugPhase(null);
		}
	}

	private void SetReplugPhase(string? phase) {
		var current = _progress;
		// Changes only the phase of a replug step, and only when it differs, so no repeated
		// notifications are sent.
		if (current.Step is "replug" or "replug-first" && current.Phase != phase)
			SetProgress(current with { Phase = phase });
	}

	/// <summary>Reads the glasses' versions, up to ten tries; null when they were unplugged meanwhile.</summary>
	private async Task<ChildResult?> ReadVersionsAsync(int pid, CancellationToken ct) {
		var unplugs = Volatile.Read(ref _unplugs);
		var family = FirmwarePackage.FamilyOf(pid);
		// Lost when an unplug was counted since the read began or no controller of the family is
		// present.
		bool Lost() => Volatile.Read(ref _unplugs) != unplugs
			|| !Present().Any(d => FirmwarePackage.FamilyOf(d.Pid) == family);
		var r = default(ChildResult);
		// Each try waits 2 s first, plus 1 s when a version is missing; ten tries take about 30 s
		// besides the child's own time.
		for (var i = 0; i < 10 && !ct.IsCancellationRequested; i++) {
			await Task.Delay(TimeSpan.FromSeconds(2), ct);
			if (Lost()) return null;
			r = await RunChildAsync(["--firmware-info", "--pid", pid.ToString("X4")], null, ct);
			if (r.AppVersion == null || r.PeripheralVersion is null or FirmwarePackage.BlankDisplay) await Task.Delay(1000, ct);
			if (Lost()) return null;
			// Returns as soon as the app version is read, even if the display version is still
			// unknown.
			if (r.AppVersion != null) return r;
			HubLog.Write("firmware", $"reading the glasses failed ({r.Error} {r.Message}), attempt {i + 1}");
		}
		// After ten failed tries the last result comes back with a null app version; cancelled
		// before any try, it is the default.
		return r;
	}

	[JsonRpcMethod("firmware.checkDisplay")]
	public async Task<string> CheckDisplay() {
		var present = Present();
		if (present.Count != 1 || FirmwarePackage.IsBootPid(present[0].Pid) || Busy) return "unknown";
		var pid = present[0].Pid;
		if (_state.Health.SessionActive) return "unknown";
		var r = await LendAndReadAsync(pid);
		HubLog.Write("firmware", "display check: app " + (r.AppVersion ?? "?") + ", dp " + (r.PeripheralVersion ?? "?"));
		if (r.AppVersion == null) return "unknown";
		// An unknown (null) display version counts as ok; only the blank value is broken.
		if (r.PeripheralVersion != FirmwarePackage.BlankDisplay) return "ok";
		// An unwritten display firmware: marked so the repair is offered.
		new FirmwareMarker(pid, r.AppVersion, r.AppVersion, null, true, "bundled", "flashing", DateTime.UtcNow, 1).Save();
		return "broken";
	}

	/// <summary>Takes the glasses from the runtime, reads them, and hands them back.</summary>
	private async Task<ChildResult> LendAndReadAsync(int pid) {
		// Under the runtime gate, the busy check and setting "checking" happen together; the
		// "checking" step then makes Busy true for updates and other reads.
		lock (_state.RuntimeOperationGate) {
			// During recovery, or once an update has reserved the glasses since the caller's busy
			// check, the glasses are not taken. The caller gets an empty result and sees an unread
			// version.
			if (Busy || (_state.Recovery?.IsRecovering ?? false)) return default;
			SetProgress(new Progress("checking", null, 0, false, null, null, null));
			RuntimeConnection.Instance.SetPaused(true);
		}
		try {
			await RuntimeRestart.StopAsync(_state.Host, default);
			// An unplug during the read (null) becomes an empty result with null versions.
			return (await ReadVersionsAsync(pid, CancellationToken.None)).GetValueOrDefault();
		} finally {
			RuntimeConnection.Instance.SetPaused(false);
			var manifest = _state.CheckContext.Runtime.Viture?.ManifestPath;
			if (manifest != null) _ = RuntimeConnection.Instance.EnsureAsync(manifest, TimeSpan.FromSeconds(20));
			// Back to idle whatever the read gave; a run's progress cannot be overwritten here,
			// since a busy service never reaches this point.
			SetProgress(Progress.Idle);
			_state.Health.Refresh();
		}
	}

	/// <summary>
	/// Polls the runtime's log every second for up to VerifyWait and takes only a reading newer
	/// than afterUtc; null on timeout.
	/// </summary>
	private static async Task<string?> WaitRuntimeVersionAsync(int pid, DateTime afterUtc, CancellationToken ct) {
		var until = DateTime.UtcNow + VerifyWait;
		while (DateTime.UtcNow < until && !ct.IsCancellationRequested) {
			var reading = RuntimeFirmwareLog.Shared.Latest(pid);
			if (reading?.ReadAt is { } readAt && readAt.ToUniversalTime() > afterUtc) return reading.Version;
			await Task.Delay(1000, ct).ConfigureAwait(false);
		}
		return null;
	}

	private void SetProgress(Progress p) {
		// Flashing and replug steps are marked Again while the display firmware is being written
		// once more.
		if (_writingAgain && p.Step is "flashing" or "replug") p = p with { Again = true };
		// UnpluggedUtc keeps the moment the unplugged phase began: it carries over while the phase
		// stays "unplugged" and is cleared for any other phase or step.
		if (p.Step is "replug" or "replug-first" && p.Phase == "unplugged")
			p = p with {
				UnpluggedUtc = _progress.Phase == "unplugged" ? _progress.UnpluggedUtc ?? DateTime.UtcNow : DateTime.UtcNow,
			};
		else
			p = p with { UnpluggedUtc = null };
		_progress = p;
		// A failed notification is ignored; the state still changes.
		try { _state.Server.Notify("firmware.progress", p); } catch { }
	}

	// -----------------------------------------------------------------------------------
	private sealed record PageSession(int Pid, string? AppBefore, DateTime SinceUtc);

	/// <summary>
	/// Mutable, because RunAsync fills in versions after planning and changes the pid and display
	/// target when it writes the display again.
	/// </summary>
	private sealed class RunInfo {
		public int Pid;
		public DateTime Started;
		public string? From;
		public string? FromDp;
		public string? Target;
		public string? TargetDp;
		public bool Peripheral;
		public string Source = "bundled";
	}

	/// <summary>
	/// Immutable snapshot; changes are made with `with`, and Again and UnpluggedUtc are set only
	/// through SetProgress.
	/// </summary>
	public sealed record Progress(string Step, string? Phase, int Percent, bool CanCancel, string? Result, string? Error, string? Target) {
		public bool Again { get; init; }
		public DateTime? UnpluggedUtc { get; init; }
		public static readonly Progress Idle = new("idle", null, 0, false, null, null, null);
	}

	/// <summary>
	/// SuggestWebsite gets GetState's retryable value.
	/// </summary>
	public sealed record StateDto(int? Pid, string? Model, bool BootMode, int Count, string? Current, string? Bundled,
		string Level, bool Incomplete, string? IncompleteTarget, bool PendingReplug, bool CanLocal, Progress Progress,
		string? Available, string? AvailableSource, string? AvailableNote, bool CloudOn, DateTime? CloudCheckedUtc,
		bool SuggestWebsite = false);

	/// <summary>
	/// Pid is the device the cloud was asked for; readers check its family before using Newest.
	/// </summary>
	private sealed record CloudState(int Pid, FirmwareCloudRelease? Newest, string? Dir, DateTime CheckedUtc, string? Host);

	/// <summary>
	/// A record struct, so default has every field null; Error stays null until a done line or the
	/// exit code sets it.
	/// </summary>
	private record struct ChildResult(int? Error, int? FailedPhase, string? AppVersion, string? PeripheralVersion, string? Message);
}
