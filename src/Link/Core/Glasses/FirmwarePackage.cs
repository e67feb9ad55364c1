using System.Security.Cryptography;
using System.Text.Json;

namespace Link.Core.Glasses;

public enum FirmwareSource { Bundled, Local, Cloud }

/// How urgent an update is; the page gets the lower-cased name.
public enum FirmwareUpdateLevel { None, Normal, Forced, Repair }

/// One image file. Kind is "app" (the controller, MCU) or "dp" (the display firmware the MCU writes).
public sealed record FirmwareImage(string Path, string Name, string Kind, string Family, string Version, bool Test);

public sealed record FirmwarePlanFile(string Name, string Path);

/// What one flash writes: the app image, plus the display image when Peripheral.
public sealed record FirmwarePlan(string TargetApp, string? TargetDp, bool Peripheral, IReadOnlyList<FirmwarePlanFile> Files);

/// <summary>
/// A folder of firmware images: the bundled one beside the program, a cloud download, or a
/// developer's folder. An image's file name says what it is — `&lt;family&gt;_&lt;app|dp&gt;_&lt;version&gt;.bin`,
/// e.g. `09_app_1.2.0.bin` or `09_dp_001_000120.bin`; a name containing "test" is a test image.
/// `manifest.json` ({"files":[{"name","size","sha256"}]}) lists every image of a shipped package.
/// </summary>
public sealed class FirmwarePackage {
	public const string BlankDisplay = "000_000000";
	public const string ManifestName = "manifest.json";

	private readonly string _dir;
	private readonly IReadOnlyList<FirmwareImage> _images;

	private FirmwarePackage(string dir, IReadOnlyList<FirmwareImage> images) { _dir = dir; _images = images; }

	/// The firmware family of a controller PID (boot and application mode share one); null for any other PID.
	public static string? FamilyOf(int pid) => pid switch {
		0x1100 or 0x1101 => "10",
		0x1103 or 0x1104 => "09",
		_ => null,
	};

	/// The controller in bootloader mode; its application PID is one higher.
	public static bool IsBootPid(int pid) => pid is 0x1100 or 0x1103;

	/// Never throws: a missing or unreadable folder is an empty package.
	public static FirmwarePackage Scan(string dir) {
		var images = new List<FirmwareImage>();
		try {
			if (Directory.Exists(dir))
				foreach (var path in Directory.EnumerateFiles(dir, "*.bin"))
					if (ParseName(Path.GetFileName(path)) is { } i) images.Add(i with { Path = path });
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		return new FirmwarePackage(dir, images);
	}

	/// Reads `family_kind_version.ext`; the version may itself hold underscores (dp versions do).
	internal static FirmwareImage? ParseName(string name) {
		var parts = Path.GetFileNameWithoutExtension(name).Split('_', 3);
		if (parts.Length != 3 || parts[1] is not ("app" or "dp") || parts[0].Length == 0 || parts[2].Length == 0) return null;
		return new FirmwareImage(name, name, parts[1], parts[0], parts[2], name.Contains("test", StringComparison.OrdinalIgnoreCase));
	}

	private IEnumerable<FirmwareImage> Newest(string kind, int pid, bool test) {
		var family = FamilyOf(pid);
		// Display versions ("001_000120") are fixed-width and compare as text; Compare would cut them at the '_'.
		return _images.Where(i => i.Kind == kind && i.Family == family && (test || !i.Test))
			.OrderByDescending(i => i.Version, kind == "app" ? Comparer<string>.Create(FirmwareUpdates.Compare) : StringComparer.Ordinal);
	}

	/// The application images for the PID's family, newest first; test images only when asked for.
	public IReadOnlyList<FirmwareImage> AppsFor(int pid, bool test) => Newest("app", pid, test).ToList();

	/// Null when every image matches the manifest; otherwise what the first mismatch is.
	public string? VerifyManifest() {
		try {
			var manifestPath = Path.Combine(_dir, ManifestName);
			if (!File.Exists(manifestPath)) return _images.Count == 0 ? null : ManifestName + " missing";
			using var doc = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
			var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var f in doc.RootElement.GetProperty("files").EnumerateArray()) {
				var name = f.GetProperty("name").GetString() ?? "";
				listed.Add(name);
				var path = Path.Combine(_dir, Path.GetFileName(name));
				if (!File.Exists(path)) return name + " missing";
				if (new FileInfo(path).Length != f.GetProperty("size").GetInt64()) return name + ": size differs";
				if (!string.Equals(Sha256Of(path), f.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
					return name + ": hash differs";
			}
			return _images.FirstOrDefault(i => !listed.Contains(i.Name)) is { } extra ? extra.Name + " not in the manifest" : null;
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
			or KeyNotFoundException or InvalidOperationException) {
			return ManifestName + " unreadable: " + e.Message;
		}
	}

	internal static string Sha256Of(string path) {
		using var s = File.OpenRead(path);
		return Convert.ToHexStringLower(SHA256.HashData(s));
	}

	/// <summary>
	/// What to write. Boot mode gets the MCU only (the display follows once the app runs). An
	/// application-mode controller also gets the display image when its display is blank or
	/// differs from the package's, or on a repair; an unread display is written only on a repair.
	/// </summary>
	public FirmwarePlan? Plan(int pid, string? fromDp, bool allowTest, bool repair) {
		var app = Newest("app", pid, allowTest).FirstOrDefault();
		if (app == null) return null;
		var files = new List<FirmwarePlanFile> { new(app.Name, app.Path) };
		var dp = IsBootPid(pid) ? null : Newest("dp", pid, allowTest).FirstOrDefault();
		var peripheral = dp != null && (repair || fromDp != null && (fromDp == BlankDisplay || fromDp != dp.Version));
		if (peripheral) files.Add(new(dp!.Name, dp.Path));
		return new FirmwarePlan(app.Version, peripheral ? dp!.Version : null, peripheral, files);
	}

	/// A developer's folder wins; a repair takes the bundled image when there is one; otherwise the
	/// cloud's release when it is newer than the bundled one.
	public static FirmwareSource ChooseSource(bool local, bool repair, string? bundledVersion, string? cloudVersion) {
		if (local) return FirmwareSource.Local;
		if (repair) return bundledVersion != null || cloudVersion == null ? FirmwareSource.Bundled : FirmwareSource.Cloud;
		return cloudVersion != null && (bundledVersion == null || FirmwareUpdates.Compare(cloudVersion, bundledVersion) > 0)
			? FirmwareSource.Cloud : FirmwareSource.Bundled;
	}

	/// An unknown current version is worth a normal update; only a newer offer counts.
	public static FirmwareUpdateLevel LevelFor(string? current, string? offered, bool forceUpdate) {
		if (offered == null) return FirmwareUpdateLevel.None;
		if (current != null && FirmwareUpdates.Compare(offered, current) <= 0) return FirmwareUpdateLevel.None;
		return forceUpdate ? FirmwareUpdateLevel.Forced : FirmwareUpdateLevel.Normal;
	}
}
