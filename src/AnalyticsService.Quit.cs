/*
 * Handles process exit and uninstall reporting. OnQuit, reached directly or through Dispose,
 * flushes held third-party sessions, ends the tracker and sends process_quit exactly once.
 * ReportUninstall builds its own engine from saved settings and state, queues one
 * product_uninstall event and is bounded by a 2 s exit timer. SinceLastInput supplies user idle
 * time to the session tracker.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Link.Core;
using Link.Core.Analytics;
using Link.Core.Glasses;
using Link.Core.Health;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Updates;

namespace Link.Backend.Services;

/// <summary>User idle time, the quit report and the uninstall
/// report.</summary>
public sealed partial class AnalyticsService
{
    public const string ReportUninstallArg = "--report-uninstall";

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>
    /// Field layout of the Win32 LASTINPUTINFO struct; cbSize must be set before the call.
    /// </summary>
    struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    static TimeSpan SinceLastInput()
    {
        var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both values are millisecond tick counts, and the unsigned cast keeps the difference
        // right across a wrap: TickCount 5000 and dwTime 2000 give 3000 ms. A failed call gives
        // zero idle time.
        return TimeSpan.FromMilliseconds((uint)(Environment.TickCount - (int)info.dwTime));
    }

    /// <summary>Ends the session and reports the process quit, once.</summary>
    public void OnQuit(string? source)
    {
        lock (_gate)
        {
            // Makes a second call, for example from Dispose after an earlier quit, a no-op.
            if (_quitTracked) return;
            _quitTracked = true;
            FlushXrAppsGone(all: true);
            _tracker?.End("quit", null);
            _tracker = null;
            StopTimer();
            var p = new JsonObject { ["uptime_s"] = (int)(DateTime.UtcNow - _startedUtc).TotalSeconds };
            // Any other source, null included, is reported as "other".
            p["source"] = source is "tray" or "installer" or "update" or "window" or "script" or "instance"
                ? source : "other";
            _engine.Track("app:process_quit", p);
        }
        // Flushes outside the lock, so callers into the service are not held up; any failure is
        // swallowed.
        try { _engine.FlushAsync(TimeSpan.FromSeconds(1)).Wait(); }
        catch { /* shutdown goes on regardless */ }
    }

    /// <summary>
    /// The quit report needs the engine, so it runs before the engine, region resolver and client
    /// are disposed.
    /// </summary>
    public void Dispose()
    {
        _recordsTimer?.Dispose();
        OnQuit(null);
        _engine.Dispose();
        _region.Dispose();
        _client.Dispose();
    }

    /// <summary>Run by the uninstaller: sends one product_uninstall event
    /// and exits within 2 s whatever happens.</summary>
    public static int ReportUninstall()
    {
        // A hard stop: the process exits with 0 after 2 s even if loading or sending hangs.
        using var exitTimer = new Timer(_ => Environment.Exit(0), null,
            TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
        try
        {
            var settings = LinkSettings.Load();
            // Sets the language before the engine is built, as BaseProperties reads it for
            // ui_language.
            L.Offer(settings.ExperimentalFeatures ? new[] { "zh-CN", "en" } : new[] { "en" });
            L.SetLanguage(L.Resolve(settings.Language));
            var saved = AnalyticsState.Load(StateFile);
            var runtimeVersion = RuntimeUpdates.InstalledVersion();
            var channel = ChannelOrNone(UpdateConfig.Load()?.Channel);
            using var region = new RegionResolver(FirmwareCloudKeys.Load()?.Report);
            using var client = new PostHogClient();
            // A separate engine on the same queue file, with no session id and no pending device
            // set.
            var engine = new AnalyticsEngine(new AnalyticsOptions
            {
                Catalog = EventCatalog.Embedded,
                Queue = new AnalyticsQueue(Path.Combine(Dir, "analytics-queue.jsonl"), capacity: OutboxCap),
                Client = client,
                Region = region,
                Endpoints = AnalyticsEndpoints.Load(),
                Enabled = () => !AnalyticsMode.Off && settings.UsageReports,
                DistinctId = () => settings.InstallId,
                CommonProperties = () => BaseProperties(settings, runtimeVersion, channel),
                Log = m => HubLog.Write("analytics", m),
            });
            engine.Start();
            var props = new JsonObject { ["last_version"] = AppVersion.Current };
            if (saved.FirstSeenUtc is DateTime firstSeen)
                props["installed_days"] = Math.Max(0, (int)(DateTime.UtcNow - firstSeen).TotalDays);
            var queued = engine.Track("app:product_uninstall", props);
            HubLog.Write("analytics", "uninstall: " + (queued ? "queued, sending" : "reports off, not reported"));
            // The 1.5 s budget leaves room inside the 2 s exit timer.
            if (queued) engine.FlushAsync(UninstallSendBudget).Wait();
        }
        catch (Exception e) { HubLog.Write("analytics", "uninstall report failed: " + e.Message); }
        return 0;
    }
}
