namespace Link.Core.Glasses;

/// <summary>
/// One release the firmware cloud lists: a zip of images (with manifest.json) at Url, checked by
/// Size and Sha256. Family is the controller family it is for; Note is in the language asked for.
/// </summary>
public sealed record FirmwareCloudRelease(string Version, string? Note, bool ForceUpdate, string? Family,
	string Url, string Sha256, long Size, bool Test = false);

/// A release list and where it came from: Host is null when it is the cached copy.
public sealed record FirmwareCloudList(IReadOnlyList<FirmwareCloudRelease> Releases, bool FromCache, DateTime FetchedUtc, string? Host);
