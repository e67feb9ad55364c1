using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Link.Core.Logs;

namespace Link.Core.Glasses;

/// <summary>
/// Talks to the firmware cloud: the release list per PID (primary host, then fallback, cached on
/// disk), the release download (size and SHA-256 checked, unpacked into a folder FirmwarePackage
/// reads) and update reports (queued on disk until a host takes them).
/// Wire: GET {host}/releases?pid=&amp;current=&amp;lang= → {"releases":[{version,family,url,sha256,size,note,forceUpdate,test}]},
/// GET url → zip, POST {report url} ← ReportItem JSON; every request carries the key as X-Api-Key.
/// </summary>
public sealed class FirmwareCloudClient {
	/// The list cache's age, and the time between automatic checks.
	public static TimeSpan CacheAge { get; } = TimeSpan.FromHours(24);

	public sealed record ReportItem(int Pid, string? FromApp, string? ToApp, string? FromDp, string? ToDp, string Source,
		string Step, string Result, string? Detail, double Seconds, string HubVersion, DateTime Utc);

	private sealed record CachedList(List<FirmwareCloudRelease> Releases, DateTime FetchedUtc);

	private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(30) };
	private static readonly SemaphoreSlim s_queueGate = new(1, 1);
	private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);
	private readonly FirmwareCloudKeys _keys;

	public FirmwareCloudClient(FirmwareCloudKeys keys) { _keys = keys; }

	private static string Dir => Path.Combine(FirmwareMarker.Dir, "cloud");
	private static string QueuePath => Path.Combine(Dir, "reports.jsonl");

	private HttpRequestMessage Request(HttpMethod method, string url, string? key = null) {
		var m = new HttpRequestMessage(method, url);
		m.Headers.Add("X-Api-Key", key ?? _keys.Key);
		return m;
	}

	public async Task<FirmwareCloudList?> ListAsync(int pid, string? currentVersion, string? channel, string language,
		bool force, CancellationToken ct) {
		var cachePath = Path.Combine(Dir, $"list-{pid:X4}-{language}.json");
		CachedList? cached = null;
		try { cached = JsonSerializer.Deserialize<CachedList>(File.ReadAllBytes(cachePath), s_json); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
		if (!force && cached != null && DateTime.UtcNow - cached.FetchedUtc < CacheAge)
			return new(cached.Releases, true, cached.FetchedUtc, null);
		foreach (var host in _keys.Hosts) {
			var url = $"{host}/releases?pid={pid}&lang={language}" + (currentVersion == null ? "" : "&current=" + Uri.EscapeDataString(currentVersion))
				+ (channel == null ? "" : "&channel=" + Uri.EscapeDataString(channel));
			try {
				using var answer = await s_http.SendAsync(Request(HttpMethod.Get, url), ct);
				answer.EnsureSuccessStatusCode();
				using var doc = JsonDocument.Parse(await answer.Content.ReadAsByteArrayAsync(ct));
				var releases = doc.RootElement.GetProperty("releases").Deserialize<List<FirmwareCloudRelease>>(s_json)!
					// A relative package URL is on the host that listed it.
					.Select(r => r with { Url = new Uri(new Uri(host + "/"), r.Url).ToString() }).ToList();
				var list = new CachedList(releases, DateTime.UtcNow);
				Directory.CreateDirectory(Dir);
				File.WriteAllBytes(cachePath, JsonSerializer.SerializeToUtf8Bytes(list, s_json));
				return new(releases, false, list.FetchedUtc, host);
			} catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
				or KeyNotFoundException or InvalidOperationException or IOException or UriFormatException) {
				ct.ThrowIfCancellationRequested();
				HubLog.Write("firmware", $"cloud list from {host} failed: {e.Message}");
			}
		}
		// No host answered: an older cached answer still beats none.
		return cached == null ? null : new(cached.Releases, true, cached.FetchedUtc, null);
	}

	/// The newest release for the PID's family; test and unknown entries are skipped.
	public static FirmwareCloudRelease? Newest(IReadOnlyList<FirmwareCloudRelease> releases, int pid) {
		var family = FirmwarePackage.FamilyOf(pid);
		return family == null ? null : releases
			.Where(r => !r.Test && r.Family == family && !string.IsNullOrWhiteSpace(r.Version))
			.OrderByDescending(r => r.Version, Comparer<string>.Create(FirmwareUpdates.Compare)).FirstOrDefault();
	}

	/// <summary>
	/// Downloads and unpacks a release into its own folder; null on any failure. A folder that
	/// already holds the release and matches its manifest is returned without downloading.
	/// </summary>
	public async Task<string?> DownloadAsync(FirmwareCloudRelease r, CancellationToken ct) {
		var dir = Path.Combine(Dir, string.Concat(r.Version.Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_')));
		if (Usable(dir, r)) return dir;
		var zip = dir + ".zip";
		try {
			Directory.CreateDirectory(Dir);
			using (var answer = await s_http.SendAsync(Request(HttpMethod.Get, r.Url), HttpCompletionOption.ResponseHeadersRead, ct)) {
				answer.EnsureSuccessStatusCode();
				await using var file = File.Create(zip);
				await answer.Content.CopyToAsync(file, ct);
			}
			var size = new FileInfo(zip).Length;
			var hash = FirmwarePackage.Sha256Of(zip);
			if (size != r.Size || !hash.Equals(r.Sha256, StringComparison.OrdinalIgnoreCase)) {
				HubLog.Write("firmware", $"download of {r.Version} is damaged: {size} bytes, sha256 {hash}");
				return null;
			}
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
			ZipFile.ExtractToDirectory(zip, dir);
			if (Usable(dir, r)) return dir;
			HubLog.Write("firmware", $"download of {r.Version} does not hold that version or fails its manifest");
			Directory.Delete(dir, true);
			return null;
		} catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
			or UnauthorizedAccessException or InvalidDataException) {
			ct.ThrowIfCancellationRequested();
			HubLog.Write("firmware", $"download of {r.Version} failed: {e.Message}");
			return null;
		} finally {
			try { File.Delete(zip); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}
	}

	private static bool Usable(string dir, FirmwareCloudRelease r) {
		var package = FirmwarePackage.Scan(dir);
		// AppsFor goes by PID: the application PID of the release's family.
		var appPid = r.Family == FirmwarePackage.FamilyOf(0x1104) ? 0x1104 : 0x1101;
		return package.AppsFor(appPid, false).Any(a => a.Version == r.Version) && package.VerifyManifest() == null;
	}

	/// <summary>
	/// Queues the item (if any) on disk, then sends everything queued, each to the first host that
	/// takes it. Returns how many were delivered; the rest stay queued.
	/// </summary>
	public async Task<int> ReportAsync(ReportItem? item, IReadOnlyList<string> hosts, CancellationToken ct) {
		await s_queueGate.WaitAsync(ct);
		try {
			if (item != null) {
				Directory.CreateDirectory(Dir);
				await File.AppendAllTextAsync(QueuePath, JsonSerializer.Serialize(item, s_json) + "\n", ct);
			}
			if (!File.Exists(QueuePath)) return 0;
			var left = new List<string>();
			var delivered = 0;
			foreach (var line in await File.ReadAllLinesAsync(QueuePath, ct)) {
				if (string.IsNullOrWhiteSpace(line)) continue;
				var sent = false;
				foreach (var url in hosts) {
					try {
						using var m = Request(HttpMethod.Post, url, _keys.Report?.Key);
						m.Content = new StringContent(line, Encoding.UTF8, "application/json");
						using var answer = await s_http.SendAsync(m, ct);
						if (sent = answer.IsSuccessStatusCode) break;
					} catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { ct.ThrowIfCancellationRequested(); }
				}
				if (sent) delivered++; else left.Add(line);
			}
			if (left.Count == 0) File.Delete(QueuePath);
			else await File.WriteAllLinesAsync(QueuePath, left, ct);
			return delivered;
		} finally { s_queueGate.Release(); }
	}
}
