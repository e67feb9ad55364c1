namespace Link.Core.Updates;

/// <summary>One file a manifest offers: where it is (relative to the manifest, or absolute), its exact size
/// and SHA-256, and for a patch the version it applies to.</summary>
public sealed record UpdatePackage(string Url, long Size, string Sha256, string? From = null)
{
    /// <summary>The local file name: the last segment of the package's address, with nothing in it that
    /// could lead out of the download folder.</summary>
    public string FileName(string manifestUrl)
    {
        var name = Uri.UnescapeDataString(new Uri(new Uri(manifestUrl), Url).Segments[^1]);
        foreach (var c in Path.GetInvalidFileNameChars().Append('\\').Append('/')) name = name.Replace(c, '_');
        return name is "" or "." or ".." ? "package" : name;
    }
}
