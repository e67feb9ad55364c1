/*
 * Exposes feedback over JSON-RPC for the screen: limits and the saved email, descriptions of
 * chosen files, and submission. Submit checks the attachments against fixed limits, then builds a
 * FeedbackReport. It packages the report off the RPC thread, with device and environment context,
 * and sends the package through the channel. It then updates the remembered email in the hub
 * settings, writes a log line and an analytics event, and either fails with a localized message or
 * prunes old packages. All shared state lives in the HubState given to the constructor.
 */
using System.Globalization;
using System.Runtime.Versioning;
using Link.Core;
using Link.Core.Bundle;
using Link.Core.Feedback;
using Link.Core.Glasses;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Privacy;
using Link.Core.Hosts;
using Link.Core.Runtime;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>
/// Feedback, bug reports and suggestions.
///
/// The report is packaged into a ZIP, optionally together with a log bundle (see <c>LogExport</c>),
/// and then handed to <see cref="FeedbackChannel"/> for delivery. <c>feedback.submit</c> only
/// returns once the ZIP exists on disk.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FeedbackService
{
    /// <summary>
    /// Shared hub state: Submit reads settings, services, host, health and analytics from it and
    /// writes the remembered email back.
    /// </summary>
    private HubState hub;

    public FeedbackService(HubState state)
    {
        hub = state;
    }

    [JsonRpcMethod("feedback.info")]
    public InfoDto Info()
    {
        // These limits match the checks in Submit: at most 10 files and 614400 bytes in total. A
        // missing saved email becomes an empty string.
        return new InfoDto(10, 614400L, hub.Settings.FeedbackEmail ?? "");
    }

    [JsonRpcMethod("feedback.files")]
    public IReadOnlyList<FileDto> Files(string[] paths)
    {
        // Missing files are still described, with Exists false, so the caller can show which paths
        // are gone.
        return FeedbackPackager.Describe(paths).Select(a => new FileDto(a.Path, a.Name, a.Bytes, a.Exists)).ToList();
    }

    [JsonRpcMethod("feedback.submit")]
    public async Task<ResultDto> Submit(
        string kind, string summary, string description,
        string? steps = null, string? frequency = null, string? email = null,
        string[]? attachments = null,
        bool includeLogs = false,
        CancellationToken ct = default)
    {
        // Attachments that do not exist are dropped here, before either limit is checked.
        var files = FeedbackPackager.Describe(attachments).Where(a => a.Exists).ToList();
        if (files.Count > 10)
            throw new InvalidOperationException(L.F("lq.feedback.tooMany", 10));
        // The limit is shown through SizeText: 614400 / 1024 = 600, giving "600 KB".
        if (files.Sum(a => a.Bytes) > 614400L)
            throw new InvalidOperationException(L.F("lq.feedback.tooLarge", SizeText(614400L)));

        // Parsing ignores case. An unknown kind falls back to Issue, and an unknown frequency
        // becomes null.
        var report = new FeedbackReport(
            Enum.TryParse<FeedbackKind>(kind, true, out var parsedKind) ? parsedKind : FeedbackKind.Issue,
            summary,
            description,
            steps,
            Enum.TryParse<FeedbackFrequency>(frequency, true, out var parsedFrequency) ? parsedFrequency : null,
            email,
            files.Select(a => a.Path).ToList());
        // Logs are collected only when the user asked for them and privacy consent is accepted.
        var logs = includeLogs && Consent.IsAccepted(hub.Settings);
        // First throws if no DevicesService is registered in the hub.
        var checks = hub.Services.OfType<DevicesService>().First().LastEndUserResults;
        var runtime = hub.CheckContext.Runtime;
        var range = LogExportRange.FromKey(hub.Settings.LogExportRange);

        // The token only cancels the work if it has not started yet. The log collector is passed
        // only when logs are allowed, otherwise null.
        var package = await Task.Run(() => FeedbackPackager.Build(
            report,
            Context(runtime.Viture?.Version),
            LinkPaths.FeedbackDir,
            logs ? dir => LogExport.Collect(dir, hub.Host, hub.Settings, runtime, hub.Health, checks, range) : null), ct);

        var outcome = await FeedbackChannel.SubmitAsync(package, FeedbackChannel.Transport, ct);

        // A blank email is stored as null. Settings are saved only when the value actually
        // changed.
        var saved = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        if (hub.Settings.FeedbackEmail != saved)
        {
            hub.Settings.FeedbackEmail = saved;
            hub.SaveSettings();
        }

        // An empty range key is logged as "last run".
        HubLog.Write("feedback", $"{package.Id}: {report.Kind}, {files.Count} attachment(s), logs "
                                  + (package.DiagnosticsIncluded ? "included (" + (range.Key.Length > 0 ? range.Key : "last run") + ")" : package.DiagnosticsError != null ? "failed: " + package.DiagnosticsError : "not included")
                                  + ", "
                                  + (outcome.Delivered ? "sent (" + (outcome.Reference ?? "no reference") + ")"
                                     : outcome.SendError != null ? "send failed: " + outcome.SendError
                                     : "not sent (no channel, or the service does not take Liquid's source yet), kept on this PC"));

        // Every kind other than Suggestion is reported as "issue".
        var analytics = new System.Text.Json.Nodes.JsonObject
        {
            ["kind"] = report.Kind == FeedbackKind.Suggestion ? "suggestion" : "issue",
            ["attachment_count"] = files.Count,
            ["has_logs"] = package.DiagnosticsIncluded,
            ["is_delivered"] = outcome.Delivered,
            ["feedback_id"] = package.Id,
        };
        // NotTried becomes "not_tried". Other frequencies use their lowercased enum name.
        if (report.Frequency is { } f)
            analytics["frequency"] = f == FeedbackFrequency.NotTried ? "not_tried" : f.ToString().ToLowerInvariant();

        // The last argument marks the event as failed whenever sending produced an error.
        hub.Analytics?.Event("feedback:report_submit", analytics, outcome.SendError != null);

        // Delete errors are ignored so the send failure is what reaches the caller. A localized
        // reason is preferred over the raw SendError.
        if (outcome.SendError != null)
        {
            try { File.Delete(package.ZipPath); }
            catch { }

            throw new InvalidOperationException(Reason(outcome.Error) ?? outcome.SendError);
        }

        // Reached both when delivered and when nothing was sent without error; in the latter case
        // the ZIP stays on this PC.
        FeedbackPackager.Prune(LinkPaths.FeedbackDir, 10);
        return new ResultDto(package.Id, package.ZipPath, Path.GetFileName(package.ZipPath), package.ZipBytes,
            outcome.Delivered, outcome.Reference, package.DiagnosticsIncluded, package.DiagnosticsError,
            package.SkippedAttachments);
    }

    /// <summary>
    /// What the screen is told when the server refused the report, not the transport's wording.
    /// </summary>
    private static string? Reason(Exception? error)
    {
        // Other exceptions give null, so Submit falls back to the raw SendError text.
        if (error is not FeedbackSendException failed)
            return null;

        // A missing status code is shown as "?". Any failure kind not listed gets the generic
        // server message.
        return failed.Failure switch
        {
            FeedbackSendFailure.Network => L.T("lq.feedback.error.network"),

            FeedbackSendFailure.TooLarge => L.T("lq.feedback.error.tooLarge"),

            FeedbackSendFailure.Rejected => L.F("lq.feedback.error.rejected", failed.Code?.ToString(CultureInfo.InvariantCulture) ?? "?"),

            _ => L.F("lq.feedback.error.server", failed.Code?.ToString(CultureInfo.InvariantCulture) ?? "?"),
        };
    }

    /// <summary>
    /// Below 1 MiB, kilobytes are rounded with a floor of 1: 300 bytes gives "1 KB". Larger sizes
    /// get one decimal: 1572864 gives "1.5 MB".
    /// </summary>
    private static string SizeText(long bytes)
        => bytes < 1024 * 1024 ? Math.Max(1, (long)Math.Round(bytes / 1024.0)) + " KB"
            : (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    private FeedbackContext Context(string? runtimeVersion)
    {
        FeedbackGlasses? glasses = null;
        try
        {
            // The PID is written as four hex digits. The catalog name is preferred over the
            // device's own name.
            if (GlassesCatalog.FindGlasses(hub.Host.GetUsbDevices()) is { } device)
            {
                glasses = new FeedbackGlasses(
                    device.Pid.ToString("X4", CultureInfo.InvariantCulture),
                    GlassesCatalog.Lookup(device.Pid)?.Name ?? device.Name,
                    RuntimeFirmwareLog.Shared.Latest(device.Pid)?.Version);
            }
        }
        catch
        {
            // Context is a nice to have. A bug report is never lost because enumerating a USB
            // device threw.
        }

        // The app version keeps three components, falling back to "0.0.0".
        return new FeedbackContext(
            typeof(LinkPaths).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
            L.Language,
            runtimeVersion,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            glasses);
    }

    public sealed record InfoDto(int MaxFiles, long MaxBytes, string Email);

    public sealed record FileDto(string Path, string Name, long Bytes, bool Exists);

    /// <summary>
    /// Delivered false with no exception means the package was only kept locally.
    /// SkippedAttachments comes from the packager.
    /// </summary>
    public sealed record ResultDto(string Id, string ZipPath, string FileName, long ZipBytes, bool Delivered,
        string? Reference, bool LogsIncluded, string? LogsError, IReadOnlyList<string> SkippedAttachments);
}
