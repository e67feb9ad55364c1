using System.Text.Json;
using Link.Core.Logs;

namespace Link.Core.Glasses;

/// One finished (or failed) update. Source: bundled, bundled-repair, local, cloud, elsewhere or website.
public sealed record FirmwareHistoryEntry(DateTime Utc, int Pid, string? From, string? Target, string? TargetDp,
	bool Peripheral, string Source, string Step, string Result, string? Detail, double Seconds);

/// The local record of firmware updates: JSON lines next to the marker, the newest kept.
public static class FirmwareHistory {
	private const int Keep = 200;
	private static readonly object s_lock = new();

	public static string FilePath => Path.Combine(FirmwareMarker.Dir, "history.jsonl");

	public static void Append(FirmwareHistoryEntry e) {
		try {
			lock (s_lock) {
				Directory.CreateDirectory(FirmwareMarker.Dir);
				var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
				lines.Add(JsonSerializer.Serialize(e));
				File.WriteAllLines(FilePath, lines.Skip(Math.Max(0, lines.Count - Keep)));
			}
		} catch (Exception x) { HubLog.Write("firmware", "history not written: " + x.Message); }
	}
}
