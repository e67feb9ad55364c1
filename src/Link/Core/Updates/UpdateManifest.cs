namespace Link.Core.Updates;

/// <summary>
/// What a feed offers for one component: its version, release date, notes by language, packages by key and
/// what it needs of the other components (component → least version). The app keys its packages by build
/// kind: <c>user</c> and <c>dev</c> are full installers, <c>user-…</c>/<c>dev-…</c> entries with a
/// <c>from</c> are patches; the runtime and the Webspace plugin have one package, <c>all</c>.
/// </summary>
public sealed class UpdateManifest(string channel, string version, string? released,
    Dictionary<string, string> notes, Dictionary<string, UpdatePackage> packages, Dictionary<string, string> requires)
{
    public string Channel { get; } = channel;
    public string Version { get; } = version;
    /// <summary>The release date as the feed writes it; empty when a manifest was rebuilt from a record.</summary>
    public string Released { get; } = released ?? "";
    public Dictionary<string, string> Notes { get; } = notes;
    public Dictionary<string, UpdatePackage> Packages { get; } = packages;
    public Dictionary<string, string> Requires { get; } = requires;
    /// <summary><c>app</c>, <c>runtime</c> or <c>webspace</c>.</summary>
    public string Component { get; init; } = "app";

    /// <summary>The notes in this language, else Chinese for any Chinese, else English, else any.</summary>
    public string NotesFor(string language)
        => Notes.GetValueOrDefault(language)
            ?? Notes.GetValueOrDefault(language.StartsWith("zh", StringComparison.Ordinal) ? "zh-CN" : "en")
            ?? Notes.Values.FirstOrDefault()
            ?? "";

    /// <summary>
    /// The package for this kind of build: the patch from <paramref name="current"/> when there is one and
    /// patching has not failed here, else the full installer; null when the feed has nothing for this build.
    /// </summary>
    public UpdatePackage? PackageFor(bool developerBuild, string current, bool patchFailed)
    {
        var kind = developerBuild ? "dev" : "user";
        if (!patchFailed)
            foreach (var (key, p) in Packages)
                if (p.From != null && (key == kind || key.StartsWith(kind + "-", StringComparison.Ordinal))
                    && AppVersion.Compare(p.From, current) == 0)
                    return p;
        return Packages.TryGetValue(kind, out var full) && full.From == null ? full : null;
    }
}
