using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Link.Core.Bundle;
using Link.Core.Health;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Privacy;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>Window lifecycle, system tray, single instance: the parts of the
/// shell that exist because the hub now outlives its window.</summary>
[SupportedOSPlatform("windows")]
public sealed class ShellService : IHubService, IDisposable
{
    private readonly HubState _state;
    private RuntimeKeeper? _keeper;
    private SingleInstance? _instance;

    public ShellService(HubState state)
    {
        _state = state;
    }

    private void Notify(string method, object payload) => _state.Server.Notify(method, payload);

    /// <summary>Can throw while the host is draining; requests that race the end of
    /// a session have nobody waiting for their answer, so a fault must not become
    /// an unobserved task exception.</summary>
    private void Ask(string method, object payload)
    {
        // Only faulted tasks get the empty continuation. That marks their exception as observed,
        // while successful answers are simply dropped.
        _state.Server.AskAsync<bool>(method, payload, CancellationToken.None)
            .ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private GlassesViewService GlassesView => _state.Services.OfType<GlassesViewService>().First();

    /// <summary>Called once the host is serving, so a second launch can ask this
    /// one to show itself.</summary>
    public void Start()
    {
        _instance = SingleInstance.TryAcquire();
        if (_instance is null)
        {
            HubLog.Write("shell", "another Liquid Hub holds the instance mutex: showing it and quitting");
            SingleInstance.SignalExisting("show");
            // The second launch quits through the host only after it has signalled the running
            // hub, so the show request goes out first.
            Ask("shell.quit", new { source = "instance" });
            return;
        }

        // The callbacks run on thread-pool and pipe-loop threads, not on the caller's thread. Each
        // one only sends a request to the host.
        _instance.Listen(() => Ask("shell.show", new { }),
                         () =>
                         {
                             HubLog.Write("shell", "quit requested through the named event (installer)");
                             Ask("shell.quit", new { source = "event" });
                         },
                         () => Ask("shell.glassesView", new { }));
        _keeper = new RuntimeKeeper(_state);
        // All three sources send the same content-free "tray.changed". The renderer is expected to
        // re-request tray.menu, which rebuilds every label and enabled flag.
        _state.Health.Changed += _ => Notify("tray.changed", new { });
        GlassesView.RecordingChanged += () => Notify("tray.changed", new { });
        // The labels are composed on each request, so this is all it takes to
        // retranslate the menu once it is open.
        L.LanguageChanged += () => Notify("tray.changed", new { });
    }

    /// <summary>Keeps a dialog the glasses pop over the candidate on top the moment it
    /// appears, instead of after the first paint.</summary>
    [JsonRpcMethod("shell.keepGlass")]
    public bool KeepGlass(string hwnd) =>
        long.TryParse(hwnd, out var raw) && WindowGlass.KeepActiveLook(new IntPtr(raw));

    /// <summary>Called by the window layer when it hides or restores, including the
    /// close auto-hide (<paramref name="closed"/>).</summary>
    [JsonRpcMethod("app.setWindowVisible")]
    public void SetWindowVisible(bool visible, bool closed = false, bool focused = false,
                                 string? entry = null)
    {
        Analytics?.Window(visible, focused, entry);
        // The hint is saved before the toast is sent, so it appears at most once even if the toast
        // request fails.
        if (closed && !_state.Settings.TrayHintShown)
        {
            _state.Settings.TrayHintShown = true;
            _state.SaveSettings();
            Ask("shell.toast", new
            {
                title = L.T("toast.tray.title"),
                body = L.T("toast.tray.body"),
                action = "show",
            });
        }
    }

    /// <summary>One forwarded webview message: the console only reaches the log while
    /// DevTools is open, so the onboarding wizard reports through this instead.
    /// A notification, so a failed write can never surface an error popup in the
    /// very screen it is diagnosing. The sender truncates its payloads.</summary>
    [JsonRpcMethod("onboarding.log")]
    public void OnboardingLog(string message) => HubLog.Write("onboarding", message);

    /// <summary>The tray menu, composed on each request; the renderer draws it.</summary>
    [JsonRpcMethod("tray.menu")]
    public TrayMenuDto Menu()
    {
        string L(string key) => Link.Core.Localization.L.T(key);

        var exportRanges = LogExportRange.Choices
            .Select(r => new TrayItemDto(
                Id: "export:" + (r.IsAll ? "all" : r.Minutes?.ToString() ?? "last"),
                Label: RangeLabel(r),
                Enabled: true,
                Separator: false,
                Submenu: null))
            .ToList();

        var tooltip = "DORVIVIA Liquid";
        IReadOnlyList<TrayItemDto> items =
        [
            new TrayItemDto("open", L("tray.open"), Enabled: true, Separator: false, Submenu: null),
            Record(GlassesView.GetState().Recording),
            new TrayItemDto("to2d", L("glasses.action.to2d"),
                Enabled: _state.Health.HeadMounted && !_state.Health.SessionActive,
                Separator: false, Submenu: null),
            new TrayItemDto("export", L("tray.exportLogs"), Enabled: true, Separator: false,
                Submenu: exportRanges),
            // A row rather than a toast: a transient notification is easy to miss.
            // Builds without an updater get no row at all.
            ..UpdateItems(),
            new TrayItemDto("sep", "", Enabled: true, Separator: true, Submenu: null),
            new TrayItemDto("quit", L("tray.quit"), Enabled: true, Separator: false, Submenu: null),
        ];
        return new TrayMenuDto(tooltip, items);
    }

    private static TrayItemDto Record(GlassesViewService.RecordingDto recording) => new(
        Id: "record",
        Label: recording.TrayLabel,
        // Saving goes through the files already on disk, so it remains possible
        // after the camera has left; only a start needs something to record.
        Enabled: recording.IsAvailable && recording.Blocked.Length == 0,
        Separator: false, Submenu: null);

    /// <summary>The submenu's own titles, which are not the command summary: that
    /// one is written for a sentence (“session and MRTP”), and reusing it would
    /// repeat the parent item's label inside its own submenu.</summary>
    private static string RangeLabel(LogExportRange r)
    {
        if (r.Minutes is int m)
        {
            // Whole hours read as hours: 120 gives 2 hours. 90 and 45 are not whole hours, so they
            // stay in minutes.
            return m >= 60 && m % 60 == 0
                ? L.F("devices.export.range.hours", m / 60)
                : L.F("devices.export.range.minutes", m);
        }
        return r.IsAll
            ? L.T("devices.export.range.all")
            : L.T("devices.export.range.lastRunUnknown");
    }

    [JsonRpcMethod("tray.action")]
    public async Task Action(string id)
    {
        switch (id)
        {
            case "open":
                Ask("shell.show", new { });
                break;
            case "to2d":
                Analytics?.To2dAsked("tray");
                _state.Health.RequestTo2d();
                break;
            case "record":
                GlassesView.ToggleRecording("tray");
                break;
            // The "{ }" pattern rejects null before StartsWith is called.
            case { } when id.StartsWith("export:", StringComparison.Ordinal):
                // The export itself is not shell state: LogsService owns the
                // single-run guard and the in-window feedback, so the tray only asks.
                await ExportFromTray(id == "export:all"
                    ? LogExportRange.All
                    : id == "export:last"
                        ? LogExportRange.LastRun
                        : new LogExportRange(int.Parse(id.AsSpan(7), NumberStyles.Integer)));
                break;
            case "checkUpdate":
                Ask("shell.show", new { });
                Notify("app.navigate", new { section = "settings", tab = "about" });
                // The window is shown and navigated even when no update service exists. Only the
                // check itself is skipped.
                if (Updates is { } u)
                {
                    await u.Check();
                }
                break;
        }
    }

    private UpdateService? Updates => _state.Services.OfType<UpdateService>().FirstOrDefault();

    private IEnumerable<TrayItemDto> UpdateItems()
    {
        // With the service missing or not configured the sequence is empty, and the spread in Menu
        // adds no row.
        if (Updates?.Configured == true)
        {
            yield return new TrayItemDto("checkUpdate", L.T("lq.update.check"), true, false, null);
        }
    }

    private async Task ExportFromTray(LogExportRange range)
    {
        // Without consent nothing is exported. The chosen range is passed on to the settings page
        // so the user can finish the export there.
        if (!Consent.IsAccepted(_state.Settings))
        {
            // The first export decides whether to share at all, so the tray
            // cannot answer for the user: show the window and send them there.
            Ask("shell.show", new { });
            Notify("app.navigate", new
            {
                section = "settings",
                export = new { minutes = range.Minutes, all = range.IsAll, source = "tray" },
            });
            return;
        }

        try
        {
            var logs = _state.Services.OfType<LogsService>().First();
            // `Export` never faults on upload: a share failure comes back in the
            // result, so both outcomes land here.
            var dto = await logs.Export(range.Minutes, range.IsAll, "tray", CancellationToken.None);
            Ask("shell.toast", new
            {
                title = L.T("toast.logs.title"),
                body = L.F("toast.logs.body", dto.FileName, $"{dto.ZipBytes / 1024.0 / 1024.0:0.0} MB"),
                action = "reveal",
                target = dto.ZipPath,
            });
        }
        catch (Exception ex)
        {
            Ask("shell.toast", new
            {
                title = L.T("toast.logs.title"),
                body = L.F("toast.logs.failed", ex.Message),
                action = "show",
            });
        }
    }

    [JsonRpcMethod("app.quit")]
    public void Quit(string? source = null)
    {
        // Every quit and nothing else: the window close button hides instead
        // (MainWindow.QuitHub), and the updater passes "update" precisely so
        // relaunching the installer is not counted as the user leaving.
        Analytics?.OnQuit(source);
        // Analytics is recorded before the keeper is told, so the quit source is captured first.
        _keeper?.OnQuit();
    }

    private AnalyticsService? Analytics =>
        _state.Services.OfType<AnalyticsService>().FirstOrDefault();

    public void Dispose()
    {
        // The keeper is disposed first and the instance last, so the mutex stays held until
        // everything else has shut down.
        _keeper?.Dispose();
        _instance?.Dispose();
    }

    /// <summary>Tooltip plus the full item list, in display order.</summary>
    public sealed record TrayMenuDto(string Tooltip, IReadOnlyList<TrayItemDto> Items);

    /// <summary>One menu row. <paramref name="Separator"/> renders as a divider.</summary>
    public sealed record TrayItemDto(string Id, string Label, bool Enabled, bool Separator,
                                     IReadOnlyList<TrayItemDto>? Submenu);
}

/// <summary>One running hub per user: a second launch signals this one to show.
/// The mutex is `Local` deliberately — installer per-user today, per-machine or
/// staged when that ships, so a per-session name travels with the install.</summary>
internal sealed class SingleInstance : IDisposable
{
    // Shared with the NSIS installer (module/windows), which opens this exact
    // session's event to ask a running hub to quit before copying files.
    private const string MutexName = @"Local\DORVIVIA.LiquidHub";
    private const string QuitEventName = @"Local\DORVIVIA.LiquidHub.Quit";

    private readonly Mutex _mutex;

    // Scoped to the login session, so only this session's hub answers.
    private static string PipeName => $"DORVIVIA.LiquidHub.{Process.GetCurrentProcess().SessionId}";

    /// <summary>
    /// Being AutoReset, one Set from the installer wakes exactly one waiter and then resets.
    /// </summary>
    private readonly EventWaitHandle _quit = new(false, EventResetMode.AutoReset, OperatingSystem.IsWindows() ? QuitEventName : null);
    private readonly CancellationTokenSource _cts = new();

    private SingleInstance(Mutex mutex)
    {
        _mutex = mutex;
    }

    /// <summary>Null when another hub already owns the instance.</summary>
    public static SingleInstance? TryAcquire()
    {
        // initiallyOwned true with created true means this thread holds the mutex. When created is
        // false the mutex belongs to another process and this handle is only dropped.
        var mutex = new Mutex(true, MutexName, out var created);
        if (created)
        {
            return new SingleInstance(mutex);
        }
        mutex.Dispose();
        return null;
    }

    /// <summary>Sends one line to the running instance: "show" from a second launch,
    /// "glasses-view" to open the glasses view.</summary>
    public static void SignalExisting(string line = "show")
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Connect waits at most 2000 ms, so a second launch never hangs on a hub that is not
            // listening.
            pipe.Connect(2000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(line);
        }
        catch
        {
            // Nobody answered: the other hub is mid-start or dying, and quitting
            // is right either way.
        }
    }

    /// <summary>Answers second launches and the installer's quit signal. The pipe
    /// acquisition loops so a crashed handler cannot leave the name unowned.</summary>
    public void Listen(Action onShow, Action onQuit, Action onGlassesView)
    {
        var quitWait = ThreadPool.RegisterWaitForSingleObject(
            _quit, (_, timedOut) => { if (!timedOut) onQuit(); }, null, -1, executeOnlyOnce: true);
        // Cancelling the token unregisters the quit wait, so a handle disposed in Dispose is not
        // waited on again.
        _cts.Token.Register(() => quitWait.Unregister(null));

        _ = Task.Run(async () =>
        {
            // Each pass owns one server instance with maxNumberOfServerInstances 1, so a second
            // instance under this name cannot exist while one is listening. A failure drops the
            // instance and builds a fresh one.
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                    using var reader = new StreamReader(server);
                    var line = await reader.ReadLineAsync(_cts.Token).ConfigureAwait(false);
                    // Only the exact lines "show" and "glasses-view" act. Any other line, or a
                    // client that closes without writing (null), is read and ignored.
                    if (line == "show")
                    {
                        onShow();
                    }
                    else if (line == "glasses-view")
                    {
                        onGlassesView();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes only from Dispose, so it ends the loop instead of being
                    // retried.
                    break;
                }
                catch
                {
                    // The pause keeps a pipe that fails on every pass from spinning the loop at
                    // full speed.
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
        });
    }

    public void Dispose()
    {
        // Cancelling first stops the pipe loop and unregisters the quit wait before the event
        // handle is disposed.
        _cts.Cancel();
        _quit.Dispose();
        try
        {
            // ReleaseMutex throws when called from a thread other than the one that acquired the
            // mutex. The catch keeps Dispose going so the handle is still closed.
            _mutex.ReleaseMutex();
        }
        catch
        {
            // Not owned by this thread.
        }
        _mutex.Dispose();
    }
}
