using System.Text.Json.Nodes;
using Link.Core.Logs;

namespace Link.Core.Updates;

/// <summary>
/// Where the update feed is. The installer writes <c>update.json</c> beside the program for its channel:
/// <code>{ "feed": "https://…/stable/app.json", "channel": "stable", "mirrors": ["https://…/stable/"],
///   "manifests": { "runtime": "…", "webspace": "…" }, "canInstall": true }</code>
/// The <c>LIQUID_UPDATE_FEED</c> variable (the app manifest's URL, or its folder ending in "/") wins over the
/// file, so a tester can point any Hub at another feed.
/// </summary>
public sealed class UpdateConfig
{
    public const string Variable = "LIQUID_UPDATE_FEED";

    /// <summary>The app manifest; the other components' manifests are its siblings unless named.</summary>
    public required string ManifestUrl { get; init; }
    public string Channel { get; init; } = "stable";
    /// <summary>Other places holding the same files, tried in order after the feed itself.</summary>
    public IReadOnlyList<string> Mirrors { get; init; } = [];
    /// <summary>Where this configuration came from, for the log.</summary>
    public required string Source { get; init; }
    /// <summary>False for a feed that may only be looked at (e.g. a managed machine that updates otherwise).</summary>
    public bool CanInstall { get; init; } = true;
    public IReadOnlyDictionary<string, string> Manifests { get; init; } = new Dictionary<string, string>();

    public string ManifestUrlFor(string component)
        => component == "app" ? ManifestUrl
            : Manifests.TryGetValue(component, out var url) ? url
            : new Uri(new Uri(ManifestUrl), component + ".json").ToString();

    /// <summary>The configuration, or null when there is none. Never throws: a broken file is logged and
    /// leaves the updater off rather than the Hub unable to start.</summary>
    public static UpdateConfig? Load()
    {
        var feed = Environment.GetEnvironmentVariable(Variable);
        if (!string.IsNullOrWhiteSpace(feed))
        {
            feed = feed.Trim();
            if (Uri.TryCreate(feed.EndsWith('/') ? feed + "app.json" : feed, UriKind.Absolute, out var uri))
                return new UpdateConfig { ManifestUrl = uri.ToString(), Channel = "custom", Source = Variable };
            HubLog.Write("update", $"{Variable} is not a URL: {feed}");
            return null;
        }

        var file = Path.Combine(AppContext.BaseDirectory, "update.json");
        try
        {
            if (!File.Exists(file)) return null;
            var o = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            var url = new Uri((string?)o["feed"] ?? throw new FormatException("no \"feed\""), UriKind.Absolute);
            return new UpdateConfig
            {
                ManifestUrl = url.ToString(),
                Channel = (string?)o["channel"] ?? "stable",
                Mirrors = o["mirrors"]?.AsArray().Select(m => (string)m!).ToList() ?? [],
                CanInstall = (bool?)o["canInstall"] ?? true,
                Manifests = o["manifests"]?.AsObject().ToDictionary(p => p.Key, p => (string)p.Value!) ?? new(),
                Source = file,
            };
        }
        catch (Exception e)
        {
            HubLog.Write("update", $"{file} cannot be read: {e.Message}");
            return null;
        }
    }
}
