using System.Text.Json;
using Link.Core.Logs;

namespace Link.Core.Cloud;

/// <summary>One cloud service's address and the key it wants.</summary>
public sealed record CloudEndpoint(string Url, string Key);

/// <summary>The keys this build carries for the hub's own cloud services, read from the key file shipped
/// beside the program (<see cref="FileName"/> in <see cref="AppContext.BaseDirectory"/>). A build without the
/// file has none, and the services that need them stay off. The file is JSON:
/// <code>{ "feedback": { "global": { "url": "https://…", "key": "…" }, "china": { "url": "…", "key": "…" } } }</code>
/// where either region may be left out.</summary>
public sealed class CloudKeys
{
    public const string FileName = "cloud-keys.json";

    /// <summary>The program's keys, read on each access so a key file put beside the program counts at the
    /// next start of the hub without a cached copy in between.</summary>
    public static CloudKeys Shared => Load(Path.Combine(AppContext.BaseDirectory, FileName));

    /// <summary>Where the keys came from, for the log: the file, or "none".</summary>
    public string Source { get; }
    CloudEndpoint? FeedbackGlobal { get; }
    CloudEndpoint? FeedbackChina { get; }

    CloudKeys(string source, CloudEndpoint? global, CloudEndpoint? china)
    {
        Source = source;
        FeedbackGlobal = global;
        FeedbackChina = china;
    }

    /// <summary>The feedback upload for the region; a region the build has no keys for uses the other one.</summary>
    public CloudEndpoint? Feedback(CloudRegion region)
        => region == CloudRegion.China ? FeedbackChina ?? FeedbackGlobal : FeedbackGlobal ?? FeedbackChina;

    static CloudKeys Load(string path)
    {
        if (!File.Exists(path)) return new CloudKeys("none", null, null);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return new CloudKeys(path, Endpoint(doc.RootElement, "feedback", "global"), Endpoint(doc.RootElement, "feedback", "china"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            HubLog.Write("cloud", $"key file {path} unreadable: {e.Message}");
            return new CloudKeys(path + " (unreadable)", null, null);
        }
    }

    static CloudEndpoint? Endpoint(JsonElement root, string service, string region)
        => root.ValueKind == JsonValueKind.Object
           && root.TryGetProperty(service, out var s) && s.ValueKind == JsonValueKind.Object
           && s.TryGetProperty(region, out var r) && r.ValueKind == JsonValueKind.Object
           && r.TryGetProperty("url", out var url) && url.GetString() is { Length: > 0 } u
           && r.TryGetProperty("key", out var key) && key.GetString() is { Length: > 0 } k
            ? new CloudEndpoint(u, k) : null;
}
