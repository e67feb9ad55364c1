using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Link.Core.Localization;

namespace Link.Backend.Firmware;

/// <summary>
/// The firmware child: FirmwareService runs this executable again as
///   --firmware-info  --pid XXXX --out FILE
///   --firmware-flash --pid XXXX [--allow-test] file… --out FILE
/// and reads what it does from FILE, one JSON object per line: "info" (the versions), "status"
/// (gfu's phase and percent), "log", and last "done" (error 0 = success). A `cancel` line on
/// stdin cancels a flash. Without --out the lines go to stdout, for a run by hand.
/// The child ends by itself: the parent never kills it.
/// </summary>
internal static class FirmwareFlash {
	/// What gfu reports when the user cancelled.
	internal const int Cancelled = -13;
	/// Our own codes, apart from gfu's: bad arguments, gfu not loadable, a run that hung.
	private const int BadArguments = -2, NotLoadable = -98, TimedOut = -20;
	private static readonly TimeSpan InfoLimit = TimeSpan.FromSeconds(15);
	/// Phases up to verify may be cancelled when nothing moved for this long; later ones never are.
	private static readonly TimeSpan StallLimit = TimeSpan.FromMinutes(2.5);

	private static readonly object s_lock = new();
	private static TextWriter s_out = TextWriter.Null;
	// Rooted here for as long as gfu may call it.
	private static GfuNative.LogHook? s_hook;
	private static volatile bool s_cancel;
	private static nint s_handle;
	private static volatile bool s_started;

	public static bool IsInvocation(string[] args) => args is ["--firmware-flash" or "--firmware-info", ..];

	public static int Execute(string[] args) {
		var flash = args[0] == "--firmware-flash";
		int? pid = null;
		string? outPath = null;
		var allowTest = false;
		var files = new List<string>();
		for (var i = 1; i < args.Length; i++) {
			switch (args[i]) {
			case "--pid" when i + 1 < args.Length:
				if (int.TryParse(args[++i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var p)) pid = p;
				break;
			case "--out" when i + 1 < args.Length: outPath = args[++i]; break;
			case "--allow-test": allowTest = true; break;
			default: files.Add(args[i]); break;
			}
		}
		// Lines go to --out (or the real stdout); anything HubLog writes goes to stderr, the hub's log stream.
		var stdout = Console.Out;
		Console.SetOut(Console.Error);
		try {
			s_out = outPath == null ? stdout
				: new StreamWriter(new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete),
					new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) {
			Console.Error.WriteLine("firmware child: cannot write " + outPath + ": " + e.Message);
			return 2;
		}
		try {
			if (pid is not int id) return Done(BadArguments, -1, "no --pid");
			if (flash && files.Count == 0) return Done(BadArguments, -1, "rejected: no image files");
			return flash ? Flash(id, files, allowTest) : Info(id);
		} catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
			return Done(NotLoadable, -1, "gfu not loadable: " + e.Message);
		} finally {
			lock (s_lock) s_out.Flush();
			if (outPath != null) s_out.Dispose();
		}
	}

	private static void Line(object o) {
		lock (s_lock) s_out.WriteLine(JsonSerializer.Serialize(o));
	}

	private static int Done(int error, int failedPhase, string? message = null) {
		Line(message == null ? new { type = "done", error, failedPhase } : new { type = "done", error, failedPhase, message });
		return error == 0 ? 0 : 1;
	}

	/// Opens gfu on the device, runs the work, and always lets go of gfu after.
	private static int WithGfu(int pid, Func<nint, int> work) {
		Line(new { type = "log", message = "gfu " + (Marshal.PtrToStringUTF8(GfuNative.gfu_get_version()) ?? "?") });
		GfuNative.gfu_set_log_level(3);
		s_hook = (level, tag, message) => Line(new { type = "log", level,
			tag = Marshal.PtrToStringUTF8(tag), message = Marshal.PtrToStringUTF8(message) });
		GfuNative.gfu_set_log_hook(s_hook);
		try {
			var rc = GfuNative.gfu_create(pid, out var h);
			if (rc != GfuNative.Success) return Done(rc, -1, $"cannot open the glasses 0x{pid:X4}");
			try { return work(h); }
			finally { GfuNative.gfu_destroy(h); }
		} finally { GfuNative.gfu_set_log_hook(null); }
	}

	private static bool WriteInfo(nint h, out int rc) {
		rc = GfuNative.gfu_query_device_info(h, out var d);
		if (rc != GfuNative.Success) return false;
		Line(new { type = "info", productId = d.ProductId, mode = d.Mode, bootVersion = d.BootVersion,
			appVersion = d.AppVersion, peripheralVersion = d.PeripheralVersion });
		return true;
	}

	private static int Info(int pid) {
		// gfu stuck on a device that does not answer: report it and end, since nobody kills us.
		using var watchdog = new Timer(_ => { Done(TimedOut, -1, "reading the glasses timed out"); Environment.Exit(1); },
			null, InfoLimit, Timeout.InfiniteTimeSpan);
		return WithGfu(pid, h => WriteInfo(h, out var rc) ? Done(0, -1) : Done(rc, -1, "cannot read the versions"));
	}

	private static int Flash(int pid, List<string> paths, bool allowTest) {
		// Read from the start, so a cancel sent before the write begins is not lost. EOF (the
		// parent gone) is not a cancel: a write is never abandoned on purpose.
		new Thread(ReadCancel) { IsBackground = true, Name = "firmware-cancel" }.Start();
		var buffers = new List<nint>();
		try {
			var files = new GfuNative.File[paths.Count];
			for (var i = 0; i < paths.Count; i++) {
				byte[] data;
				try { data = File.ReadAllBytes(paths[i]); }
				catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
					return Done(BadArguments, -1, "rejected: cannot read " + paths[i] + ": " + e.Message);
				}
				var name = Marshal.StringToCoTaskMemUTF8(Path.GetFileName(paths[i]));
				buffers.Add(name);
				var bytes = Marshal.AllocHGlobal(Math.Max(1, data.Length));
				buffers.Add(bytes);
				Marshal.Copy(data, 0, bytes, data.Length);
				files[i] = new GfuNative.File { Name = name, Data = bytes, Length = (uint)data.Length };
			}
			return WithGfu(pid, h => {
				if (allowTest) GfuNative.gfu_set_allow_test_firmware(h, 1);
				WriteInfo(h, out _);
				if (s_cancel) return Done(Cancelled, -1, "cancelled");
				var rc = GfuNative.gfu_start_files(h, files, files.Length, 0, 0);
				if (rc != GfuNative.Success) return Done(rc, -1, "rejected: gfu refused the images");
				lock (s_lock) {
					s_handle = h;
					s_started = true;
					// A cancel that came in between is passed on now.
					if (s_cancel) GfuNative.gfu_cancel(h);
				}
				using var block = ShutdownBlock.Start(ShutdownReason());
				try { return Follow(h); }
				finally { lock (s_lock) s_started = false; }
			});
		} finally {
			foreach (var b in buffers) Marshal.FreeHGlobal(b);
		}
	}

	/// Reports every change of phase or percent until gfu ends.
	private static int Follow(nint h) {
		var last = (Phase: -1, Overall: -1);
		var moved = DateTime.UtcNow;
		var cancelledForStall = DateTime.MinValue;
		while (true) {
			GfuNative.gfu_wait(h, 200);
			if (GfuNative.gfu_get_status(h, out var s) != GfuNative.Success) continue;
			if ((s.Phase, s.OverallPercent) != last) {
				last = (s.Phase, s.OverallPercent);
				moved = DateTime.UtcNow;
				Line(new { type = "status", phase = s.Phase, phasePercent = s.PhasePercent, overall = s.OverallPercent,
					error = s.Error, deviceStatus = s.DeviceStatus, requestProductId = s.RequestProductId });
			}
			switch (s.Phase) {
			case GfuNative.PhaseDone: return Done(0, -1);
			case GfuNative.PhaseCancelled: return Done(Cancelled, s.FailedPhase);
			case GfuNative.PhaseFailed: return Done(s.Error != 0 ? s.Error : -1, s.FailedPhase);
			}
			if (s.Phase > GfuNative.PhaseVerify || DateTime.UtcNow - moved < StallLimit) continue;
			// Stalled before the MCU is committed: cancel, and give up if even that does not end it.
			if (cancelledForStall == DateTime.MinValue) {
				Line(new { type = "log", message = "no progress for " + StallLimit.TotalMinutes + " min: cancelling" });
				cancelledForStall = DateTime.UtcNow;
				GfuNative.gfu_cancel(h);
			} else if (DateTime.UtcNow - cancelledForStall > TimeSpan.FromSeconds(30)) {
				Done(TimedOut, s.Phase, "gfu stalled in phase " + s.Phase);
				Environment.Exit(1);
			}
		}
	}

	/// The child has no hub around it, so it loads the tables itself and speaks the system's language.
	private static string ShutdownReason() {
		L.AddResources(typeof(FirmwareFlash).Assembly);
		L.Offer("zh-CN", "en");
		return L.T("firmware.shutdownReason", L.Resolve(null));
	}

	private static void ReadCancel() {
		try {
			while (Console.In.ReadLine() is { } line) {
				if (line.Trim() != "cancel") continue;
				// Under the lock, so the handle is not destroyed meanwhile.
				lock (s_lock) {
					s_cancel = true;
					if (s_started) GfuNative.gfu_cancel(s_handle);
				}
			}
		} catch (Exception e) when (e is IOException or ObjectDisposedException) { }
	}
}
