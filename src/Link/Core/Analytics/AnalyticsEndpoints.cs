using System.Text.Json;

namespace Link.Core.Analytics;

/// <summary>Where usage reports go: the capture host and project key for the mainland China side (domestic)
/// and for the global side (overseas). Read from the key file shipped beside the program; a build without it
/// has no keys and sends nothing. The file is JSON:
/// <code>{ "domestic": { "host": "https://…", "key": "…" }, "overseas": { "host": "https://…", "key": "…" } }</code></summary>
public sealed class AnalyticsEndpoints
{
    public const string FileName = "analytics-keys.json";

    public string? DomesticHost { get; private init; }
    public string? DomesticKey { get; private init; }
    public string? OverseasHost { get; private init; }
    public string? OverseasKey { get; private init; }

    public static AnalyticsEndpoints Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        try
        {
            if (!File.Exists(path)) return new AnalyticsEndpoints();
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            string? Read(string side, string field) =>
                doc.RootElement.TryGetProperty(side, out var s) && s.ValueKind == JsonValueKind.Object
                && s.TryGetProperty(field, out var v) && v.GetString() is { Length: > 0 } text ? text : null;
            string? host = Read("domestic", "host"), key = Read("domestic", "key");
            string? ohost = Read("overseas", "host"), okey = Read("overseas", "key");
            // A key without a host can't be used, so it counts as absent.
            return new AnalyticsEndpoints
            {
                DomesticHost = host, DomesticKey = host is null ? null : key,
                OverseasHost = ohost, OverseasKey = ohost is null ? null : okey,
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AnalyticsEndpoints();
        }
    }

    /// <summary>The host and key for a region, falling back to the other side when the build has only one.</summary>
    public (string Host, string Key)? For(CloudRegion region)
    {
        (string, string)? domestic = DomesticKey is null ? null : (DomesticHost!, DomesticKey);
        (string, string)? overseas = OverseasKey is null ? null : (OverseasHost!, OverseasKey);
        return region == CloudRegion.China ? domestic ?? overseas : overseas ?? domestic;
    }
}
