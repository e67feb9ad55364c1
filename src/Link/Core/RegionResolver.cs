using System.Globalization;
using System.Text.Json;
using Link.Core.Glasses;
using Link.Core.Logs;

namespace Link.Core;

/// <summary>Which side of the hub's cloud services to use: the mainland China one or the global one.</summary>
public enum CloudRegion { Global, China }

/// <summary>Picks the cloud region for this PC. It starts from local signals (region setting, time zone); with
/// the firmware cloud's report keys it also asks the report host once, in the background, which country the PC
/// is in, and takes that answer when it comes.</summary>
public sealed class RegionResolver : IDisposable
{
    static readonly Lazy<RegionResolver> shared = new(() => new RegionResolver(FirmwareCloudKeys.Load()?.Report));

    /// <summary>The resolver the hub's own services share (feedback); analytics keeps its own.</summary>
    public static RegionResolver Shared => shared.Value;

    readonly CancellationTokenSource _stop = new();
    volatile int _region;

    public RegionResolver(FirmwareReportKeys? report)
    {
        _region = (int)Local();
        if (report is not null) _ = AskAsync(report, _stop.Token);
    }

    /// <summary>The region as known now; it may change once the report host has answered.</summary>
    public CloudRegion Region => (CloudRegion)_region;

    /// <summary>The Windows display language, such as "zh-CN".</summary>
    public static string SystemUiLanguage() => Localization.L.OsLanguage;

    static readonly string[] ChinaZones = ["China Standard Time", "Asia/Shanghai", "Asia/Chongqing", "Asia/Harbin", "Asia/Urumqi", "PRC"];

    static CloudRegion Local()
    {
        try
        {
            if (RegionInfo.CurrentRegion.TwoLetterISORegionName == "CN" || ChinaZones.Contains(TimeZoneInfo.Local.Id))
                return CloudRegion.China;
        }
        catch (Exception) { /* no region or zone data: the global side */ }
        return CloudRegion.Global;
    }

    /// <summary>GET <c>{host}/region</c> with the report key; the answer is <c>{"country":"CN"}</c>. Any failure
    /// keeps the local guess.</summary>
    async Task AskAsync(FirmwareReportKeys report, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var host = report.Host.Contains("://", StringComparison.Ordinal) ? report.Host : "https://" + report.Host;
            using var request = new HttpRequestMessage(HttpMethod.Get, host.TrimEnd('/') + "/region");
            request.Headers.TryAddWithoutValidation("X-Report-Key", report.Key);
            using var answer = await http.SendAsync(request, ct);
            if (!answer.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await answer.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.TryGetProperty("country", out var c) && c.GetString() is { Length: 2 } country)
                _region = (int)(country.Equals("CN", StringComparison.OrdinalIgnoreCase) ? CloudRegion.China : CloudRegion.Global);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            HubLog.Write("cloud", "region lookup failed, using local signals: " + e.Message);
        }
        catch (Exception) { /* disposed */ }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
