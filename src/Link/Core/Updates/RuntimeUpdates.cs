namespace Link.Core.Updates;

/// <summary>What a runtime check decided; <see cref="Package"/> is the one to download when available.</summary>
public sealed record RuntimeDecision(ComponentVerdict Verdict, UpdatePackage Package,
    IReadOnlyList<(string Component, string Need)> Unmet);

/// <summary>The XR runtime's updates: its installed version, its download folder and the decision.</summary>
public static class RuntimeUpdates
{
    const string Prefix = "LiquidRuntime-", Suffix = "-setup.exe";

    /// <summary>One downloaded runtime package, the pending record and the installers' logs.</summary>
    public static string Dir => Path.Combine(LinkPaths.UpdatesDir, "runtime");

    /// <summary>The version of the brand runtime registered with OpenXR here; null when there is none or its
    /// manifest and library give no version.</summary>
    public static string? InstalledVersion()
        => Runtime.RuntimeSnapshot.Detect().Viture?.Version is { Length: > 0 } v ? v : null;

    public static string FileNameFor(string version) => Prefix + version + Suffix;

    public static string LogFor(string version) => Path.Combine(Dir, "install-" + version + ".log");

    public static void PruneLogs() => UpdateLogs.Prune(Dir);

    /// <summary>Removes the downloaded packages other than <paramref name="fileName"/> (all with null); the
    /// pending record and the logs stay.</summary>
    public static void KeepOnly(string? fileName)
        => Remove(f => !string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Removes downloaded packages no newer than the runtime here; nothing when none is installed.</summary>
    public static int RemoveNotNewerThan(string? installed)
        => installed == null ? 0
            : Remove(f => VersionOf(f) is { } v && LiquidComponent.Compare("runtime", v, installed) <= 0);

    static string? VersionOf(string file)
    {
        var name = Path.GetFileName(file);
        return name.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase) ? name[Prefix.Length..^Suffix.Length] : null;
    }

    static int Remove(Func<string, bool> drop) => UpdateDownloads.RemoveFiles(Dir, Prefix + "*", drop);

    /// <summary>
    /// Up to date when the runtime here is at or past the feed's; needs other components first when the
    /// feed's runtime requires a version of one that is not here; else its package is available.
    /// </summary>
    public static RuntimeDecision Decide(UpdateManifest manifest, string? installed, Func<string, string?> versionOf)
    {
        // FetchAsync refuses a runtime manifest without its one package.
        var package = manifest.Packages["all"];
        if (installed != null && LiquidComponent.Compare("runtime", installed, manifest.Version) >= 0)
            return new(ComponentVerdict.UpToDate, package, []);
        var unmet = Unmet(manifest, versionOf);
        return new(unmet.Count > 0 ? ComponentVerdict.NeedsOther : ComponentVerdict.Available, package, unmet);
    }

    /// <summary>The requirements the components here do not meet: (component, version it needs).</summary>
    internal static IReadOnlyList<(string, string)> Unmet(UpdateManifest manifest, Func<string, string?> versionOf)
        => manifest.Requires
            .Where(r => versionOf(r.Key) is not { } have || LiquidComponent.Compare(r.Key, have, r.Value) < 0)
            .Select(r => (r.Key, r.Value)).ToList();
}
