using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Link.Core.Cloud;

namespace Link.Core.Feedback;

/// <summary>Delivers feedback packages to the CMS's feedback upload, at the address and with the key the build's
/// <see cref="CloudKeys"/> give for the PC's region. The zip goes as the request body
/// (<c>POST</c>, <c>application/zip</c>, bearer key, <c>X-Feedback-Source</c>/<c>X-Feedback-Id</c>); the CMS
/// answers <c>{"reference":"…"}</c>, or <c>{"accepted":false}</c> while it does not take this source yet.</summary>
public sealed class CmsFeedbackTransport : IFeedbackTransport
{
    const string Source = "liquid-hub";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    readonly CloudKeys _keys;
    readonly RegionResolver _region;

    CmsFeedbackTransport(CloudKeys keys, RegionResolver region)
    {
        _keys = keys;
        _region = region;
    }

    /// <summary>Null when the build has no feedback keys: reports then stay on this PC.</summary>
    public static CmsFeedbackTransport? TryCreate(CloudKeys keys, RegionResolver region)
        => keys.Feedback(region.Region) is null ? null : new CmsFeedbackTransport(keys, region);

    public async Task<FeedbackOutcome> SendAsync(FeedbackPackage package, CancellationToken ct)
    {
        // The region is read at send time: the resolver may have learned it since the hub started.
        var endpoint = _keys.Feedback(_region.Region)!;
        HttpResponseMessage answer;
        string body;
        try
        {
            await using var zip = File.OpenRead(package.ZipPath);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.Url) { Content = new StreamContent(zip) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", endpoint.Key);
            request.Headers.Add("X-Feedback-Source", Source);
            request.Headers.Add("X-Feedback-Id", package.Id);
            answer = await Http.SendAsync(request, ct);
            body = await answer.Content.ReadAsStringAsync(ct);
        }
        catch (Exception e) when (e is HttpRequestException or IOException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new FeedbackSendException(FeedbackSendFailure.Network, null, "feedback upload failed: " + e.Message, e);
        }

        using (answer)
        {
            var code = (int)answer.StatusCode;
            JsonElement? json = null;
            try { json = JsonDocument.Parse(body).RootElement.Clone(); } catch (JsonException) { }
            if (!answer.IsSuccessStatusCode)
            {
                var why = json is { ValueKind: JsonValueKind.Object } j && j.TryGetProperty("error", out var e) ? e.ToString() : answer.ReasonPhrase;
                var failure = answer.StatusCode == HttpStatusCode.RequestEntityTooLarge ? FeedbackSendFailure.TooLarge
                    : code is >= 400 and < 500 ? FeedbackSendFailure.Rejected
                    : FeedbackSendFailure.Server;
                throw new FeedbackSendException(failure, code, $"feedback upload refused: HTTP {code} {why}");
            }
            if (json is not { ValueKind: JsonValueKind.Object } receipt)
                throw new FeedbackSendException(FeedbackSendFailure.Server, code, $"feedback upload: HTTP {code} without a receipt");
            if (receipt.TryGetProperty("accepted", out var accepted) && accepted.ValueKind == JsonValueKind.False)
                return FeedbackOutcome.Kept;
            var reference = receipt.TryGetProperty("reference", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            return new FeedbackOutcome(true, reference, null, null);
        }
    }
}
