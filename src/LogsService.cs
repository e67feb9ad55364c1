using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using Link.Core;
using Link.Core.Bundle;
using Link.Core.Logs;
using Link.Core.Runtime;
using StreamJsonRpc;

namespace Link.Backend.Services;

// Log export (last session / every timeframe, or everything) and the launch-at-sign-in switch.
[SupportedOSPlatform("windows")]
public sealed class LogsService
{
    HubState hub;
    // The single-run guard: exports (window, tray, help) run one at a time, as two at once pick the same zip name.
    readonly object _exporting = new();

    public LogsService(HubState state) => hub = state;

    [JsonRpcMethod("logs.ranges")]
    public IReadOnlyList<RangeDto> Ranges()
    {
        // Reported before any export, so the UI can say what the next "last run" export would start from
        // and whether the service restarted only moments ago.
        var last = RuntimeRuns.Last(LinkPaths.ServiceLog);
        DateTime? start = null; int? minutes = null; var justRestarted = false;
        if (last is not null)
        {
            // If the log's write time cannot be read, the span runs up to now instead.
            var end = DateTime.Now;
            try { end = File.GetLastWriteTime(LinkPaths.ServiceLog); } catch { }
            start = last.StartLocal;
            // Rounded to whole minutes with a floor of 1; a 20-second run reports 1, and 90
            // seconds reports 2.
            minutes = Math.Max(1, (int)Math.Round((end - last.StartLocal).TotalMinutes));
            // A run that began less than two minutes ago is flagged as a fresh restart.
            justRestarted = DateTime.Now - last.StartLocal < TimeSpan.FromMinutes(2);
        }
        return LogExportRange.Choices.Select(r =>
        {
            // The last-run choice is the one with no minutes that is not "all"; only it carries
            // the start, length and restart flag.
            var isLastRun = r.Minutes is null && !r.IsAll;
            return new RangeDto(r.Minutes, r.IsAll, isLastRun ? start : null, isLastRun ? minutes : null, isLastRun && justRestarted);
        }).ToList();
    }

    /// <summary>Exports the last run (null minutes), a timeframe in minutes, or everything (all) into a zip.
    /// Heavy (can be large): runs off the calling thread.</summary>
    [JsonRpcMethod("logs.export")]
    public async Task<ExportDto> Export(int? minutes, bool all = false, string? source = null, CancellationToken ct = default)
    {
        // all wins over minutes; with all false, null minutes means the last run.
        var range = all ? LogExportRange.All : minutes is null ? LogExportRange.LastRun : new LogExportRange(minutes, false);
        // The end-user results, not the whole check pass.
        var checks = hub.Services.OfType<DevicesService>().First().LastEndUserResults;
        // The token only stops the work before it starts; once the export is running it is not
        // passed on.
        var result = await Task.Run(() => { lock (_exporting) return LogExport.Export(hub.Host, hub.Settings, hub.CheckContext.Runtime, hub.Health, checks, range); }, ct);
        AnalyticsService.Current?.Event("diagnostics:log_export", new JsonObject
        {
            ["range"] = range.AnalyticsName,
            ["source"] = source is "tray" or "help" ? source : "settings",
            ["size_mb"] = Math.Round(result.ZipBytes / 1048576.0, 1),
        });
        return new ExportDto(result.ZipPath, Path.GetFileName(result.ZipPath), result.ZipBytes);
    }

    [JsonRpcMethod("autostart.get")]
    public bool AutoStartGet() => AutoStart.IsEnabled;

    [JsonRpcMethod("autostart.set")]
    public bool AutoStartSet(bool enabled)
    {
        var before = AutoStart.IsEnabled;
        var result = AutoStart.SetEnabled(enabled);
        // Only a real change is reported, so a repeated set to the same value records nothing.
        if (AutoStart.IsEnabled != before)
            AnalyticsService.Current?.Event("settings:value_change", new JsonObject { ["setting"] = "auto_start", ["value"] = enabled ? "true" : "false" });
        // The setter's own result is returned, even when the state did not change.
        return result;
    }
    // -- Data transfer objects --

    public sealed record RangeDto(int? Minutes, bool All, DateTime? LastRunStart, int? LastRunMinutes, bool JustRestarted);
    public sealed record ExportDto(string ZipPath, string FileName, long ZipBytes);
}
