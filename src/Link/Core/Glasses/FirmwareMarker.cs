using System.Text.Json;

namespace Link.Core.Glasses;

/// <summary>
/// The crash-safe note of a flash in progress: "flashing" while anything may be half-written,
/// "pending-replug" once the write ended and the replug is awaited. Its folder also takes the
/// firmware child's output files and the history.
/// </summary>
public sealed record FirmwareMarker(int Pid, string? From, string? Target, string? TargetDp, bool Peripheral,
	string Source, string State, DateTime StartedUtc, int Attempts) {

	internal static string Dir => Path.Combine(LinkPaths.LinkDataDir, "firmware");

	public static string DefaultPath => Path.Combine(Dir, "marker.json");

	public static FirmwareMarker? Load() {
		try { return JsonSerializer.Deserialize<FirmwareMarker>(File.ReadAllBytes(DefaultPath)); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return null; }
	}

	/// Written to a side file and moved over, so a crash never leaves half a marker.
	public void Save() {
		Directory.CreateDirectory(Dir);
		var tmp = DefaultPath + ".tmp";
		File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(this));
		File.Move(tmp, DefaultPath, true);
	}

	public static void Delete() {
		try { File.Delete(DefaultPath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}

	/// <summary>
	/// "ok", "mismatch" (another app version) or "display" (the display firmware is blank — even
	/// when no display write was planned — or is not the one written, unread included).
	/// </summary>
	public static string Verdict(string? targetApp, string? targetDp, string? app, string? dp) {
		if (app != targetApp) return "mismatch";
		if (dp == FirmwarePackage.BlankDisplay || targetDp != null && dp != targetDp) return "display";
		return "ok";
	}
}
