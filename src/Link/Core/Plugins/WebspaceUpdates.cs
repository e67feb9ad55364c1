using Link.Core.Updates;

namespace Link.Core.Plugins;

/// <summary>What a Webspace check decided; <see cref="Package"/> is set when it is available.</summary>
public sealed record WebspaceDecision(ComponentVerdict Verdict, UpdatePackage? Package,
    IReadOnlyList<(string Id, string Need)> Unmet);

/// <summary>The downloaded Webspace packages (<c>webspace-&lt;version&gt;.zip</c> in
/// <see cref="WebspacePlugin.DownloadDir"/>) and the decision whether the feed's is wanted.</summary>
public static class WebspaceUpdates
{
    const string Prefix = "webspace-", Suffix = ".zip";
    static int _generation;

    /// <summary>Changes whenever a new package lands or a sweep deletes one, so the Plugins page knows to look again.</summary>
    public static int Generation => Volatile.Read(ref _generation);

    public static void Touch() => Interlocked.Increment(ref _generation);

    public static string FileNameFor(string version) => Prefix + version + Suffix;

    /// <summary>The version a downloaded package's file name carries; null for other files.</summary>
    internal static string? VersionOf(string file)
    {
        var name = Path.GetFileName(file);
        return name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && name.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)
            ? name[Prefix.Length..^Suffix.Length] : null;
    }

    /// <summary>Removes the other packages (and unfinished downloads) in the folder.</summary>
    public static void KeepOnly(string dir, string fileName)
        => Remove(dir, f => !string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Removes downloads no newer than <paramref name="version"/>; with none, nothing.</summary>
    public static int RemoveNotNewerThan(string dir, string? version)
        => version == null ? 0
            : Remove(dir, f => VersionOf(f) is { } v && WebspacePlugin.VersionComparer.Instance.Compare(v, version) <= 0);

    static int Remove(string dir, Func<string, bool> drop)
    {
        var removed = UpdateDownloads.RemoveFiles(dir, Prefix + "*", drop);
        if (removed > 0) Touch();
        return removed;
    }

    /// <summary>
    /// Nothing to fetch when the feed's version is no newer than both what is installed and what the Hub
    /// brings; blocked when it needs a newer other component (the Hub, typically); else available.
    /// </summary>
    public static WebspaceDecision Decide(UpdateManifest manifest, string? installed, string? bundled,
        Func<string, string?> versionOf)
    {
        var cmp = WebspacePlugin.VersionComparer.Instance;
        var here = cmp.Compare(installed, bundled) >= 0 ? installed : bundled;
        if (here != null && cmp.Compare(manifest.Version, here) <= 0)
            return new(ComponentVerdict.UpToDate, null, []);
        var unmet = RuntimeUpdates.Unmet(manifest, versionOf);
        return unmet.Count > 0
            ? new(ComponentVerdict.Blocked, null, unmet)
            : new(ComponentVerdict.Available, manifest.Packages["all"], []);
    }
}
