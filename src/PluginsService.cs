using Link.Core.Localization;
using Link.Core.Plugins;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>The "Plugins" page.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PluginsService
{
    private readonly object _gate = new();
    private readonly BrowserInfo? _browser;
    private readonly PluginUpdateService _updates;

    private PluginPackage? _package;
    private string? _installed;
    private bool _protocolOurs;

    private int _packageGeneration = -1;

    // The steps start out showing and fold themselves away once they are seen as done.
    // They come back if the state is undone later.
    private bool? _lastDone;
    private bool _guideExpanded = true;

    // Set by Install: the Hub page is opened once the steps have been seen going from
    // not done to done.
    private bool _openHubWhenDone;
    private bool _sawStepsLeft;

    public PluginsService(PluginUpdateService updates)
    {
        _updates = updates;
        var all = WebspacePlugin.DetectBrowsers();
        var def = WebspacePlugin.DefaultBrowser();
        _browser = all.FirstOrDefault(b => b.Kind == def)
                   ?? all.FirstOrDefault(b => b.Kind == BrowserKind.Edge)
                   ?? all.FirstOrDefault();
    }

    private static string NameOf(BrowserInfo b) =>
        b.Kind == BrowserKind.Edge ? "Microsoft Edge" : "Google Chrome";

    // The folder on disk is what "Load unpacked" reads from, so a newer package that has not been
    // written yet is the same problem as a user who never installed it.
    private bool NeedsFiles => _package is not null &&
        (_installed is null || WebspacePlugin.VersionComparer.Instance.Compare(_package.Version, _installed) > 0);

    [JsonRpcMethod("plugins.refresh")]
    public PluginsState Refresh()
    {
        lock (_gate)
        {
            // Read the package again only when its generation has changed; every
            // other setting here is asked again on each refresh.
            var generation = WebspaceUpdates.Generation;
            // A generation of -1 never matches a real one, so the first refresh always reads the
            // package. After that, a missing package is looked for again on every call.
            if (_package is null || generation != _packageGeneration)
            {
                _package = WebspacePlugin.FindPackage();
                _packageGeneration = generation;
            }

            _installed = WebspacePlugin.InstalledVersion();
            var handler = WebspacePlugin.RegisteredHandler();
            // Both paths go through GetFullPath and are compared without regard to case, so a
            // handler written with different casing or relative parts still counts as ours.
            _protocolOurs = handler is not null &&
                string.Equals(Path.GetFullPath(handler),
                    Path.GetFullPath(WebspacePlugin.ProtocolHandler), StringComparison.OrdinalIgnoreCase);
            var version = _installed ?? _package?.Version ?? "";

            var browser = _browser;
            if (browser is null)
            {
                return new PluginsState(false, null, version, L.T("plugins.noBrowser"), "none",
                    "", false, false, false, false, false, false, "", "", "", false, false, "", null,
                    WebspacePlugin.ExtensionDir, _updates.Note);
            }
            var isEdge = browser.Kind == BrowserKind.Edge;

            var state = WebspacePlugin.ReadState(browser, WebspacePlugin.ExtensionDir);
            // Counts as installed only when the files are there, the link handler points here and
            // no newer package is waiting. Any one missing sends the user back to Install.
            var installed = _installed is not null && _protocolOurs && !NeedsFiles;

            var shortcutExists = WebspacePlugin.HasDesktopShortcut();
            // The icon keeps up with the package on its own, the same way the files
            // do.
            if (shortcutExists && installed)
            {
                // A failure to refresh the icon is swallowed so that it can never break the page
                // refresh.
                try { WebspacePlugin.UpdateDesktopShortcutIfStale(browser, L.Language); } catch { }
            }

            var devDone = state.DeveloperMode;
            var loadDone = state.Load != PluginLoad.Missing;
            var disabled = state.Load == PluginLoad.Disabled;
            // Reload is needed only when the browser runs an older version than the one on disk. A
            // running version that is newer, or that cannot be read, asks for nothing.
            var reload = installed && state.Load == PluginLoad.Loaded &&
                state.RunningVersion is not null &&
                WebspacePlugin.VersionComparer.Instance.Compare(state.RunningVersion, _installed!) < 0;
            var done = installed && state.DeveloperMode && state.Load == PluginLoad.Loaded && !reload;

            // The guide folds or unfolds only when done flips. Between flips the value set by
            // SetGuideExpanded is left alone, so the user's choice holds across refreshes.
            if (_lastDone != done)
            {
                _guideExpanded = !done;
                _lastDone = done;
            }

            // After Install, the Hub page is opened only once the steps have gone from
            // not done to done.
            if (_openHubWhenDone && installed && !done)
                _sawStepsLeft = true;
            // A page that was already done when Install ran never sets _sawStepsLeft, so the Hub
            // page is not opened for a plain reinstall. Both flags are cleared first so the page
            // opens at most once.
            if (done && _openHubWhenDone && _sawStepsLeft)
            {
                _sawStepsLeft = _openHubWhenDone = false;
                try { WebspacePlugin.OpenPage(browser, WebspacePlugin.HubUrl(L.Language)); } catch { }
            }

            // Each step still left adds one, and a disabled or stale copy counts as an extra step.
            // For example, developer mode off plus a disabled extension gives 2.
            var remaining = (devDone ? 0 : 1) + (loadDone ? 0 : 1) + (disabled ? 1 : 0) + (reload ? 1 : 0);

            string status;
            string statusKind;
            // Order matters here: a pending update is shown even when the browser reports done,
            // and disabled is only shown when nothing earlier applies.
            if (_package is null && _installed is null)
            {
                status = L.T("plugins.webspace.noPackage");
                statusKind = "none";
            }
            else if (NeedsFiles && _installed is not null)
            {
                status = L.F("plugins.status.update", _package!.Version);
                statusKind = "todo";
            }
            else if (done)
            {
                status = L.T("plugins.status.done");
                statusKind = "ok";
            }
            else if (disabled)
            {
                status = L.T("plugins.status.disabled");
                statusKind = "todo";
            }
            else if (installed)
            {
                // Clamped to 1 because installed but not done can still count 0 remaining, such as
                // an extension loaded while the link handler points elsewhere.
                status = L.F("plugins.status.inProgress", Math.Max(remaining, 1));
                statusKind = "todo";
            }
            else
            {
                status = L.T("plugins.status.notInstalled");
                statusKind = "none";
            }

            string button;
            if (NeedsFiles && _installed is not null) button = L.T("plugins.button.update");
            else if (done) button = L.T("plugins.button.upToDate");
            else if (installed) button = L.T("plugins.button.openPage");
            else button = L.T("plugins.button.install");

            // An unreadable browser state is shown before other copies, since any copies found
            // then cannot be relied on.
            var note = !state.Readable
                ? L.F("plugins.unreadable", NameOf(browser))
                : state.OtherCopies.Count > 0
                    ? L.F("plugins.otherCopies", string.Join(L.T("health.client.separator"), state.OtherCopies))
                    : null;

            return new PluginsState(
                true, isEdge ? "edge" : "chrome", version,
                L.F("plugins.status.withBrowser", status, NameOf(browser)),
                statusKind, button,
                CanInstall: !done && (_package is not null || _installed is not null),
                GuideExpanded: _guideExpanded,
                DevModeDone: devDone, LoadDone: loadDone, IsDisabled: disabled, NeedsReload: reload,
                isEdge ? L.T("plugins.step.devMode.edge") : L.T("plugins.step.devMode.chrome"),
                isEdge ? L.T("plugins.step.load.edge") : L.T("plugins.step.load.chrome"),
                L.F("plugins.step.notOpened", WebspacePlugin.ExtensionsUrl(browser)),
                // Nothing to put on the desktop until the plugin is there, since the
                // icon it makes is the folder's.
                CanCreateShortcut: installed, HasShortcut: shortcutExists,
                ShortcutText: L.T(shortcutExists ? "plugins.shortcut.exists" : "plugins.shortcut.create"), note,
                WebspacePlugin.ExtensionDir, _updates.Note);
        }
    }

    [JsonRpcMethod("plugins.setGuideExpanded")]
    public void SetGuideExpanded(bool expanded)
    {
        // The user chooses.
        lock (_gate)
            _guideExpanded = expanded;
    }

    /// <summary>Sets the plugin up and opens the browser's Extensions page.</summary>
    [JsonRpcMethod("plugins.install")]
    public async Task<ActionResult> Install()
    {
        var browser = _browser;
        // Without a browser there is nothing to open, so the call quietly does nothing and reports
        // no error.
        if (browser is null) return new ActionResult(null, false);

        // Which package was about to be set up is kept until one that went wrong has been reported, so a
        // failure that slipped through here is still recorded as one.
        PluginPackage? installing = null;
        var wasInstalled = false;
        try
        {
            // The folder on disk is refreshed when there is something newer, and, when the
            // protocol points at somewhere else, registered again for that.
            var updated = false;
            // NeedsFiles and _installed are read here outside _gate, so a refresh running at the
            // same time may change them between the checks.
            if (NeedsFiles)
            {
                installing = _package!;
                var pkg = installing;
                wasInstalled = _installed is not null;
                await Task.Run(() => { WebspacePlugin.Install(pkg); });
                // Only a replacement of existing files counts as an update. A first install is
                // reported with no message.
                updated = wasInstalled;
                TrackInstall(pkg, wasInstalled, "ok");
                // Cleared right after the success event so that a later failure, such as opening
                // the page, does not also log a failed install.
                installing = null;
            }
            else if (!_protocolOurs && _installed is not null)
            {
                WebspacePlugin.RegisterProtocol();
            }

            await Task.Run(() => WebspacePlugin.OpenExtensionsPage(browser));
            lock (_gate)
            {
                // Set only after the Extensions page opened. _sawStepsLeft is reset so that a done
                // state left from before cannot open the Hub page right away.
                _openHubWhenDone = true;
                _sawStepsLeft = false;
            }

            return new ActionResult(
                updated ? L.F("plugins.updated", WebspacePlugin.InstalledVersion()!) : null, false);
        }
        catch (Exception e)
        {
            // A failed install stops the pending Hub opening, so a later refresh does not open it.
            lock (_gate)
                _openHubWhenDone = false;
            if (installing is not null)
                TrackInstall(installing, wasInstalled, "failed");
            return new ActionResult(L.F("plugins.failed", e.Message), true);
        }
    }

    private static void TrackInstall(PluginPackage package, bool isUpdate, string result)
        => AnalyticsService.Current?.Event("plugin:webspace_install",
            new System.Text.Json.Nodes.JsonObject
            {
                ["version"] = package.Version, ["result"] = result, ["is_update"] = isUpdate,
            }, error: result != "ok");

    [JsonRpcMethod("plugins.createShortcut")]
    public ActionResult CreateShortcut()
    {
        var browser = _browser;
        if (browser is null) return new ActionResult(null, false);
        try
        {
            WebspacePlugin.CreateDesktopShortcut(browser, L.Language);
            return new ActionResult(L.T("plugins.shortcut.created"), false);
        }
        catch (Exception e)
        {
            return new ActionResult(L.F("plugins.shortcut.failed", e.Message), true);
        }
    }

    public sealed record PluginsState(bool HasBrowser, string? BrowserKind, string Version,
        string StatusText, string StatusKind, string ButtonText, bool CanInstall, bool GuideExpanded,
        bool DevModeDone, bool LoadDone, bool IsDisabled, bool NeedsReload,
        string DevModeStep, string LoadStep, string NotOpenedText,
        bool CanCreateShortcut, bool HasShortcut, string ShortcutText, string? Note,
        string ExtensionDir, string? UpdateNote);

    public sealed record ActionResult(string? Message, bool IsError);
}
