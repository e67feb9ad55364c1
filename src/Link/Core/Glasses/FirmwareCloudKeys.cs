using System.Text.Json;

namespace Link.Core.Glasses;

/// The firmware cloud's report service: where results go and the key they go with.
public sealed record FirmwareReportKeys(string Host, string Key);

/// <summary>
/// Where the firmware cloud is and the key it wants. A build carries them as `firmware-cloud.json`
/// beside the program; one in the data folder takes its place. Without either the cloud is off.
/// Shape: {"hosts":["https://primary","https://fallback"],"key":"…","report":{"host":"…","key":"…"}}.
/// </summary>
public sealed class FirmwareCloudKeys {
	public const string FileName = "firmware-cloud.json";

	public IReadOnlyList<string> Hosts { get; private init; } = [];
	public string Key { get; private init; } = "";
	public FirmwareReportKeys? Report { get; private init; }

	public static FirmwareCloudKeys? Load() {
		foreach (var dir in new[] { LinkPaths.LinkDataDir, AppContext.BaseDirectory }) {
			var path = Path.Combine(dir, FileName);
			try {
				if (!File.Exists(path)) continue;
				using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
				var root = doc.RootElement;
				var hosts = root.GetProperty("hosts").EnumerateArray().Select(h => h.GetString() ?? "")
					.Where(h => h.Length > 0).Select(h => h.TrimEnd('/')).ToList();
				if (hosts.Count == 0) continue;
				var key = root.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
				FirmwareReportKeys? report = root.TryGetProperty("report", out var r) && r.ValueKind == JsonValueKind.Object
					? new(r.GetProperty("host").GetString()!.TrimEnd('/'), r.TryGetProperty("key", out var rk) ? rk.GetString() ?? key : key)
					: null;
				return new FirmwareCloudKeys { Hosts = hosts, Key = key, Report = report };
			} catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
				or KeyNotFoundException or InvalidOperationException or NullReferenceException) { }
		}
		return null;
	}
}
