using System.Text.Json.Nodes;

namespace Link.Core.Analytics;

/// <summary>Sends event batches to a PostHog-style capture endpoint: <c>POST {host}/batch/</c> with
/// <c>{"api_key": key, "batch": [events]}</c>. A 2xx answer means the batch was taken.</summary>
public sealed class PostHogClient : IDisposable
{
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<bool> SendBatchAsync(string host, string apiKey, IReadOnlyList<JsonObject> events, CancellationToken ct)
    {
        var body = new JsonObject { ["api_key"] = apiKey, ["batch"] = new JsonArray(events.Select(e => (JsonNode)e.DeepClone()).ToArray()) };
        using var content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var answer = await _http.PostAsync(host.TrimEnd('/') + "/batch/", content, ct);
        return answer.IsSuccessStatusCode;
    }

    public void Dispose() => _http.Dispose();
}
