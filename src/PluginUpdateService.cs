using System.Linq;
using System.Net.Http;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Plugins;
using Link.Core.Updates;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>
/// Once the backend is running, checks whether the Plugins page's
/// Webspace bar is out of date and quietly downloads the newer
/// package. It never installs or replaces an installed bar.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PluginUpdateService : IHubService
{
    /// <summary>First check, so a just-launched backend is not busy.</summary>
    static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);

    /// <summary>The recurring check.</summary>
    static readonly TimeSpan Every = TimeSpan.FromHours(6);

    /// <summary>Gap between checks started by opening the Plugins page.</summary>
    static readonly TimeSpan PageCheckGap = TimeSpan.FromMinutes(1);

    readonly HttpClient _http = UpdateService.CreateHttp();
    readonly CancellationTokenSource _stop = new();
    readonly object _gate = new();
    UpdateConfig? _config;
    Timer? _timer;
    int _checking;
    DateTime _lastAttempt = DateTime.MinValue;
    (string Needed, IReadOnlyList<(string Id, string Need)> Unmet)? _blocked;
    bool _autoChecked;

    public void Start()
    {
        _config = UpdateConfig.Load();
        // Whatever the download directory still holds for Webspace, and Liquid already ships at least as new, is stale
        var swept = WebspaceUpdates.RemoveNotNewerThan(WebspacePlugin.DownloadDir, WebspacePlugin.BundledPackage()?.Version);
        if (swept > 0)
            HubLog.Write("plugin-update", $"removed {swept} downloaded plugin package(s) no newer than the one Liquid brings");
        // With no update config the sweep above still runs, but no timer is started and page
        // checks return early.
        if (_config is null) return;
        HubLog.Write("plugin-update", $"feed {_config.ManifestUrlFor("webspace")}");
        // The first check runs after FirstCheck and then repeats every Every; the returned task is
        // dropped, so CheckAsync must catch its own errors.
        _timer = new Timer(_ => _ = CheckAsync(false), null, FirstCheck, Every);
    }

    /// <summary>
    /// Cancelling first lets a running fetch or download end through the OperationCanceledException
    /// handler before the client is disposed.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _timer?.Dispose(); _http.Dispose(); }

    /// <summary>The Plugins page opened: check again, but not again and again.</summary>
    [JsonRpcMethod("plugins.checkUpdate")]
    public async Task CheckUpdate()
    {
        if (_config is null) return;
        lock (_gate)
        {
            // The gap is measured from the last attempt, not the last success, so opening the page
            // again within a minute does nothing.
            if (DateTime.UtcNow - _lastAttempt < PageCheckGap) return;
        }
        await CheckAsync(true);
    }

    /// <summary>
    /// What the Plugins page shows about Webspace: null when nothing
    /// needs doing, otherwise a note on why the newer version cannot
    /// be had.
    /// </summary>
    public string? Note
    {
        get
        {
            lock (_gate)
            {
                if (_blocked is not { } b) return null;
                // FirstOrDefault on a tuple list yields a default tuple with a null Id when there
                // is no "app" entry, which this test relies on.
                var app = b.Unmet.FirstOrDefault(u => u.Id == "app");
                return app.Id is not null
                    ? L.F("plugins.update.needsApp", b.Needed, app.Need)
                    : L.F("plugins.update.needsOther", b.Needed);
            }
        }
    }

    async Task CheckAsync(bool manual)
    {
        var config = _config;
        if (config is null) return;
        // Only one check runs at a time: the timer and the Plugins page can both start one, and a
        // second caller returns at once instead of waiting for the first.
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        var trigger = UpdateService.CheckTrigger(manual, ref _autoChecked);
        try
        {
            // The attempt is stamped before the feed is fetched, so a failed or slow check still
            // holds off page-triggered checks for PageCheckGap.
            lock (_gate) _lastAttempt = DateTime.UtcNow;

            UpdateManifest manifest;
            try
            {
                manifest = await UpdateFeed.FetchAsync(_http, config, "webspace", _stop.Token);
            }
            catch (Exception ex) when (!_stop.IsCancellationRequested)
            {
                HubLog.Write("plugin-update", $"check failed: {ex.Message}");
                UpdateService.TrackCheck("plugin", "fail", trigger, ex);
                return;
            }

            // What is on the machine now
            var installed = WebspacePlugin.InstalledVersion();
            var bundled = WebspacePlugin.BundledPackage()?.Version;
            var decision = WebspaceUpdates.Decide(manifest, installed, bundled, ComponentVersions.Of);
            UpdateService.TrackCheck("plugin", RuntimeUpdateService.ResultOf(decision.Verdict), trigger, null);
            var dir = WebspacePlugin.DownloadDir;
            var file = WebspaceUpdates.FileNameFor(manifest.Version);
            var here = $"installed {installed ?? "none"}, Liquid brings {bundled ?? "none"}";
            switch (decision.Verdict)
            {
                case ComponentVerdict.UpToDate:
                    lock (_gate) _blocked = null;
                    // Nothing newer is wanted, so only the feed version's file may stay
                    WebspaceUpdates.KeepOnly(dir, file);
                    HubLog.Write("plugin-update", $"checked: {manifest.Version} on the feed, {here}: nothing to download");
                    return;
                case ComponentVerdict.Blocked:
                    // Blocked leaves the directory as it is, so a download kept from an earlier
                    // check stays until a later verdict clears it.
                    lock (_gate) _blocked = (manifest.Version, decision.Unmet);
                    HubLog.Write("plugin-update", $"checked: {manifest.Version} on the feed needs {string.Join(", ", decision.Unmet.Select(u => $"{u.Id} {u.Need}"))}; not downloaded");
                    return;
            }
            // Only the download verdict reaches here, and Decide then supplies Package, which the
            // null-forgiving access below relies on.
            lock (_gate) _blocked = null;

            var package = decision.Package!;
            var target = Path.Combine(dir, file);
            // Before fetching: only the new version's file is kept in the download directory
            WebspaceUpdates.KeepOnly(dir, file);
            // An earlier run may have already fetched this exact package; in that case it is not
            // downloaded again.
            if (UpdateFeed.Matches(target, package))
            {
                HubLog.Write("plugin-update", $"checked: {manifest.Version} on the feed, already downloaded ({here})");
                return;
            }

            try
            {
                await UpdateFeed.DownloadAsync(_http, UpdateFeed.PackageUrls(manifest, package, config, "webspace"), package, target, null, _stop.Token);
            }
            catch (Exception ex) when (!_stop.IsCancellationRequested)
            {
                HubLog.Write("plugin-update", $"download of {manifest.Version} stopped: {ex.Message}");
                return;
            }
            // The package's own version, not the file name
            var read = WebspacePlugin.ReadPackage(target);
            // A download whose own version differs from the feed's is deleted, even when its hash
            // matched, so a mislabelled package never stays in the download directory.
            if (read is null || LiquidComponent.Compare("webspace", read.Version, manifest.Version) != 0)
            {
                // A failed delete is ignored; the next KeepOnly sweep gets another chance to
                // remove the file.
                try { File.Delete(target); } catch { }
                HubLog.Write("plugin-update", $"{file} is version {read?.Version ?? "unreadable"}, not {manifest.Version}: removed");
                return;
            }
            WebspaceUpdates.Touch();
            HubLog.Write("plugin-update", $"downloaded {manifest.Version} ({here}): {target}");
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // Host is shutting down: nothing to do
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }
}
