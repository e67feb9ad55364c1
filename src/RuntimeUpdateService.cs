using System.Diagnostics;
using System.Text.Json.Nodes;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Updates;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>
/// The runtime's own updates: checks the feed for a newer runtime, downloads and verifies its package and runs its
/// installer on request — the companion of <see cref="UpdateService"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RuntimeUpdateService : IHubService, IDisposable
{
    private readonly object _gate = new();
    private readonly HubState _hub;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _stop = new();

    // the first check comes quickly, the feed can be changed at any time and nothing here pushes; then every few hours
    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);

    // ordinary failures back off
    private static readonly TimeSpan[] Retries =
    [
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30),
    ];

    /// <summary>A download whose package keeps failing its size and SHA-256 check is no longer retried on its own.</summary>
    private const int MaxIntegrityFailures = 3;

    private const string Tag = "runtime-update";
    private UpdateConfig? _config;
    private string _state;
    private UpdateManifest? _manifest;
    private UpdatePackage? _package;
    private string? _installer;
    private (long Received, long Total)? _progress;
    private string? _error;
    private string? _needs;
    private DateTime? _lastChecked;
    private ResultDto? _result;
    private int _integrityFailures;
    private int _networkFailures;
    private Task? _download;
    private Timer? _timer;
    private FileStream? _held;
    private long _lastNotify;
    private int _checking;
    private bool _autoChecked;

    public RuntimeUpdateService(HubState state)
    {
        _hub = state;
        _http = UpdateService.CreateHttp();
        _state = "idle";
    }

    /// <summary>The runtime version installed here.</summary>
    private static string? Installed => RuntimeUpdates.InstalledVersion();

    public void Start()
    {
        _config = UpdateConfig.Load();

        EvaluatePending();

        // a downloaded runtime no newer than the one here will never be picked up, so it goes
        var dropped = RuntimeUpdates.RemoveNotNewerThan(Installed);
        if (dropped > 0)
        {
            HubLog.Write(Tag, $"removed {dropped} downloaded runtime update(s) no newer than the runtime here ({Installed})");
        }

        if (_config is null)
        {
            return; // no feed: nothing to check
        }

        HubLog.Write(Tag, $"feed {_config.ManifestUrlFor("runtime")}, runtime here {Installed ?? "none"}");

        // Start runs EvaluatePending before anything else, so a result or a re-offered package
        // from an earlier run's install is in place before the first check can replace the
        // manifest.
        _timer = new(_ => _ = CheckAsync(manual: false), null, FirstCheck, Every);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _timer?.Dispose();
        _http.Dispose();
    }

    // MARK: RPC handlers

    /// <summary>The current state — what the runtime update panel renders, pushed as <c>runtime.update.changed</c>.</summary>
    [JsonRpcMethod("runtime.update.state")]
    public StateDto GetState()
    {
        lock (_gate)
        {
            return Snapshot();
        }
    }

    /// <summary>Check the feed now.</summary>
    [JsonRpcMethod("runtime.update.check")]
    public async Task<StateDto> Check()
    {
        await CheckAsync(manual: true);
        return GetState();
    }

    /// <summary>
    /// Reports <c>update:install_fail</c>: the <c>step</c> that failed and its <c>error_code</c>; <c>from</c> is the runtime
    /// here, <c>to</c> the target.
    /// </summary>
    private void TrackInstallFail(string step, string code, string to, UpdatePackage package) => _hub.Analytics?.Event("update:install_fail", new JsonObject
    {
        ["component"] = "runtime",
        ["from"] = Installed ?? "none",
        ["to"] = to,
        ["is_patch"] = package.From is not null,
        ["step"] = step,
        ["error_code"] = code,
    }, error: false);

    /// <summary>Install the runtime from what is already downloaded. Only legal while <c>ready</c>.</summary>
    [JsonRpcMethod("runtime.update.install")]
    public InstallResult Install()
    {
        UpdateConfig? config;
        UpdateManifest manifest;
        string installer;
        UpdatePackage package;
        lock (_gate)
        {
            config = _config;
            if (config is null || !config.CanInstall)
            {
                return new(false, L.T("lq.update.cannotInstall"));
            }

            if (_state != "ready" || _manifest is null || _package is null || _installer is null)
            {
                return new(false, L.T("lq.update.notReady"));
            }

            manifest = _manifest;
            package = _package;
            installer = _installer;
            // Taken now, so a second request (a double click) no longer finds it ready.
            _state = "installing";
        }

        // what is about to run is the verified package, held open so that it cannot be swapped before the installer starts
        var pinned = UpdateFeed.OpenVerified(installer, package);
        if (pinned is null)
        {
            HubLog.Write(Tag, $"{installer} no longer matches the manifest; downloading again");
            TrackInstallFail("verify", "hash_mismatch", manifest.Version, package);
            // Deleting the mismatched file and clearing _installer lets StartDownload go ahead,
            // since it refuses while an installer path is set.
            try { File.Delete(installer); } catch { }
            lock (_gate)
            {
                _installer = null;
                Set("available", null);
            }

            StartDownload();
            return new(false, L.T("lq.update.redownload"));
        }

        // a log left by an earlier run of the same version must not be mistaken for this run's
        var log = RuntimeUpdates.LogFor(manifest.Version);
        try { File.Delete(log); } catch { }

        // the decision record goes down before the process starts, so that a later run can still evaluate an install
        // that outlived this one
        new ComponentPending("runtime", manifest.Version, installer, log, DateTime.UtcNow, package, new Dictionary<string, string>(manifest.Notes))
            .Save(RuntimeUpdates.Dir);

        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo(installer)
            {
                UseShellExecute = true, // so that the installer may run elevated
                Arguments = $"/SILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE /LOG=\"{log}\"",
                WorkingDirectory = Path.GetDirectoryName(installer)!,
            }) ?? throw new InvalidOperationException("no process");
        }
        catch (Exception ex)
        {
            pinned.Dispose();
            lock (_gate) _state = "ready";
            ComponentPending.Clear(RuntimeUpdates.Dir);
            HubLog.Write(Tag, $"could not start {installer}: {ex.Message}");
            TrackInstallFail("launch", "other", manifest.Version, package);
            return new(false, ex.Message);
        }

        HubLog.Write(Tag, $"installing {manifest.Version} (runtime here {Installed ?? "none"}): started {Path.GetFileName(installer)} (pid {process.Id}), log {log}");

        lock (_gate)
        {
            _held?.Dispose();
            _held = pinned;
            Set("installing", null);
        }

        // once the installer has exited, tell an update that took from one that did not
        _ = Task.Run(async () =>
        {
            try
            {
                // Only shutdown cancels this wait; the pending record then stays on disk and the
                // next run's EvaluatePending reports the outcome instead.
                await process.WaitForExitAsync(_stop.Token);
            }
            catch
            {
                return;
            }

            var code = process.ExitCode;
            // The installer exited while this run was alive, so the outcome is decided here and
            // the record is cleared to keep the next start from reporting it a second time.
            ComponentPending.Clear(RuntimeUpdates.Dir);
            lock (_gate)
            {
                _held?.Dispose();
                _held = null;
            }

            // A fresh record stands in for the saved one only to reach Evaluate; it is built with
            // empty notes because only the outcome and reason are used.
            var (outcome, reason) = new ComponentPending("runtime", manifest.Version, installer, log, DateTime.UtcNow, package, new()).Evaluate(Installed);
            HubLog.Write(Tag, $"the runtime update package exited with {code} while the Hub was still running; runtime here {Installed ?? "none"}{(reason is null ? "" : ": " + UpdatePending.LogReason(log))}");
            if (outcome)
            {
                AlreadyThere(manifest);
                return;
            }

            // The log is deleted before launch, so its presence now means the installer itself ran
            // and wrote it.
            var errorCode = File.Exists(log) ? $"exit_{code}" : "uac_canceled";
            TrackInstallFail("launch", errorCode, manifest.Version, package);
            lock (_gate)
            {
                // The state falls back to "ready" because the verified package is still on disk
                // and can be offered again.
                Set("ready", !File.Exists(log) ? L.T("lq.update.cancelled")
                    : L.F("lq.update.installFailed", code, reason ?? ""));
            }
        });
        return new(true);
    }

    /// <summary>Dismiss the installed/refused result.</summary>
    [JsonRpcMethod("runtime.update.dismissResult")]
    public void DismissResult()
    {
        lock (_gate)
        {
            _result = null;
            Notify(force: true);
        }
    }


    // MARK: operation

    /// <summary>The wire value for a decided runtime update, as <c>update:check</c>'s result takes it.</summary>
    internal static string ResultOf(ComponentVerdict v) => v switch
    {
        ComponentVerdict.UpToDate => "up_to_date",
        ComponentVerdict.NeedsOther => "needs_other",
        _ => "available",
    };

    private async Task CheckAsync(bool manual)
    {
        var config = _config;
        if (config is null)
        {
            return;
        }

        // one check at a time
        if (Interlocked.Exchange(ref _checking, 1) == 1)
        {
            return;
        }

        // The trigger is taken before the state checks, so even a check skipped for a running
        // download consumes the first automatic check's marker.
        var trigger = UpdateService.CheckTrigger(manual, ref _autoChecked);

        try
        {
            string before;
            lock (_gate)
            {
                before = _state;
                if (before is "downloading" or "installing")
                {
                    // This returns inside the try, so the finally still releases the check flag.
                    return; // a check must not cancel what it is itself downloading
                }

                if (manual)
                {
                    Set("checking", null);
                }
            }

            UpdateManifest manifest;
            try
            {
                manifest = await UpdateFeed.FetchAsync(_http, config, "runtime", _stop.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !_stop.IsCancellationRequested)
            {
                HubLog.Write(Tag, $"check failed: {ex.Message}");
                UpdateService.TrackCheck("runtime", "fail", trigger, ex);
                lock (_gate)
                {
                    _lastChecked = DateTime.UtcNow;
                    if (manual)
                    {
                        // A manual failure with a package already on disk keeps the panel on
                        // "ready" rather than hiding an installable update.
                        Set(_installer is null ? "failed" : "ready", L.F("lq.update.checkFailed", UpdateService.Reason(ex)));
                    }
                    else
                    {
                        // If this background check found "checking" (left by a manual check), it
                        // reverts to "idle" instead of leaving the panel stuck.
                        Set(before == "checking" ? "idle" : before, _error); // a background check does not disturb what is there
                    }
                }

                return;
            }

            var here = Installed;
            var decision = RuntimeUpdates.Decide(manifest, here, ComponentVersions.Of);

            // the check's analytics event: the verdict, with the trigger telling a startup check from a manual one
            UpdateService.TrackCheck("runtime", ResultOf(decision.Verdict), trigger, null);

            lock (_gate)
            {
                _lastChecked = DateTime.UtcNow;
                switch (decision.Verdict)
                {
                    case ComponentVerdict.UpToDate:
                        HubLog.Write(Tag, $"checked: {manifest.Version} on the feed, {here ?? "none"} here: up to date");
                        _manifest = null;
                        _package = null;
                        _installer = null;
                        _needs = null;
                        RuntimeUpdates.KeepOnly(null);
                        Set("upToDate", null);
                        break;
                    case ComponentVerdict.NeedsOther:
                        HubLog.Write(Tag, $"checked: {manifest.Version} on the feed needs {string.Join(", ", decision.Unmet.Select(x => $"{x.Component} {x.Need}"))}; not downloaded");
                        _manifest = null;
                        _package = null;
                        _installer = null;
                        RuntimeUpdates.KeepOnly(null);
                        // A tuple default has a null Component, which is how "no unmet app
                        // requirement" is detected.
                        var app = decision.Unmet.FirstOrDefault(x => x.Component == "app");
                        _needs = app.Component is null
                            ? L.F("lq.runtimeUpdate.needsOther", RuntimeVersion.Display(manifest.Version))
                            : L.F("lq.runtimeUpdate.needsApp", RuntimeVersion.Display(manifest.Version), app.Need);
                        Set("needsOther", null);
                        break;
                    default:
                        var package = decision.Package;
                        _needs = null;
                        // Failure counters and the downloaded path reset only when the version or
                        // package hash changes; the same package found again keeps its download.
                        if (_manifest?.Version != manifest.Version || _package?.Sha256 != package.Sha256)
                        {
                            HubLog.Write(Tag, $"checked: {manifest.Version} available ({package.Size} bytes), {here ?? "none"} here");
                            _networkFailures = 0;
                            _installer = null;
                        }

                        // Integrity failures reset on every check that finds a package, so a check
                        // lifts the MaxIntegrityFailures stop from StartDownload.
                        _integrityFailures = 0;
                        _manifest = manifest;
                        _package = package;
                        if (_installer is not null)
                        {
                            Set("ready", null);
                            break;
                        }

                        Set("available", null);
                        StartDownload();
                        break;
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    private void StartDownload()
    {
        lock (_gate)
        {
            // Refusing while a download runs or an installer is set keeps at most one download
            // task, even with retries and checks racing.
            if (_download is { IsCompleted: false } || _installer is not null)
            {
                return;
            }

            if (_manifest is null || _package is null || _config is null)
            {
                return;
            }

            if (_integrityFailures >= MaxIntegrityFailures)
            {
                return; // the package failed its check several times — stop until a check brings a new one
            }

            var manifest = _manifest;
            var package = _package;
            var config = _config;
            _download = Task.Run(() => DownloadAsync(manifest, package, config));
        }
    }

    private async Task DownloadAsync(UpdateManifest manifest, UpdatePackage package, UpdateConfig config)
    {
        // only this runtime's download stays in the folder
        var name = RuntimeUpdates.FileNameFor(manifest.Version);
        var target = Path.Combine(RuntimeUpdates.Dir, name);
        // Everything else in the folder is removed before this download starts, including a
        // previous version's file.
        RuntimeUpdates.KeepOnly(name);

        lock (_gate)
        {
            _progress = (0, package.Size);
            Set("downloading", null);
        }

        try
        {
            var progress = new Progress<(long Received, long Total)>(p =>
            {
                lock (_gate)
                {
                    // Progress posts to the pool, so a report can land after the download ended.
                    if (_state != "downloading") return;
                    _progress = p;
                    Notify(force: false);
                }
            });
            await UpdateFeed.DownloadAsync(_http, UpdateFeed.PackageUrls(manifest, package, config, "runtime"), package, target, progress, _stop.Token);

            HubLog.Write(Tag, $"downloaded {manifest.Version}: {target}");
            lock (_gate)
            {
                // A check that found another version or package meanwhile makes this result stale
                // and it is discarded; the same package found again keeps it.
                if (_manifest?.Version != manifest.Version || _package?.Sha256 != package.Sha256)
                {
                    return; // a newer update came in while this one was being downloaded
                }

                _installer = target;
                _progress = null;
                _networkFailures = 0;
                Set("ready", null);
            }
        }
        // shutting down
        catch (Exception ex) when (ex is OperationCanceledException && _stop.IsCancellationRequested)
        { }
        catch (UpdateIntegrityException ex)
        {
            int attempt;
            lock (_gate)
            {
                // Three rejected downloads in a row ("1/3", "2/3", "3/3") move the state to
                // "failed" and stop retries until a check resets the count.
                attempt = ++_integrityFailures;
                _progress = null;
                Set(attempt >= MaxIntegrityFailures ? "failed" : "available",
                    attempt >= MaxIntegrityFailures ? L.T("lq.update.integrity") : null);
            }

            HubLog.Write(Tag, $"download of {manifest.Version} rejected ({attempt}/{MaxIntegrityFailures}): {ex.Message}");
            TrackInstallFail("verify", "hash_mismatch", manifest.Version, package);
            if (attempt < MaxIntegrityFailures)
            {
                StartDownloadLater(TimeSpan.FromSeconds(5)); // a partial response is worth one more attempt soon
            }
        }
        catch (Exception ex)
        {
            TimeSpan wait;
            lock (_gate)
            {
                // The delay grows with consecutive failures and stays at the last entry: 1, 5,
                // then 30 minutes for every later failure.
                wait = Retries[Math.Min(_networkFailures++, Retries.Length - 1)];
                _progress = null;
                Set("available", L.F("lq.update.downloadFailed", UpdateService.Reason(ex)));
            }

            HubLog.Write(Tag, $"download of {manifest.Version} stopped: {ex.Message}; again in {wait.TotalMinutes:0} min");

            // step "download", error_code = http_<status> or network
            // A response status becomes e.g. "http_404"; a failure without a status (DNS, reset,
            // timeout) is reported as "network".
            var errorCode = ex is HttpRequestException { StatusCode: { } status } ? $"http_{(int)status}" : "network";
            TrackInstallFail("download", errorCode, manifest.Version, package);
            StartDownloadLater(wait);
        }
    }

    private void StartDownloadLater(TimeSpan wait)
    {
        _ = Task.Delay(wait, _stop.Token).ContinueWith(t =>
        {
            // The delay is cancelled only by shutdown, so a cancelled delay must not start a
            // download after disposal.
            if (!t.IsCanceled)
            {
                StartDownload();
            }
        }, TaskScheduler.Default);
    }

    // MARK: where a runtime update leaves its trace

    private void EvaluatePending()
    {
        var p = ComponentPending.Load(RuntimeUpdates.Dir);
        if (p is null)
        {
            return;
        }

        // The record is cleared before evaluating, so a crash here will not report the same
        // install twice.
        ComponentPending.Clear(RuntimeUpdates.Dir);
        var here = Installed;
        var (applied, reason) = p.Evaluate(here);

        // the outcome of an install started by an earlier run
        var notes = NotesFor(p.Notes);
        _hub.Analytics?.Event("update:install_end", new JsonObject
        {
            ["component"] = "runtime",
            ["to"] = p.Version,
            ["is_patch"] = p.Package.From is not null,
            ["result"] = applied ? "ok" : "failed",
        }, error: !applied);

        if (applied)
        {
            HubLog.Write(Tag, $"runtime updated to {here} (was installing {p.Version})");
            RuntimeUpdates.KeepOnly(null);
            RuntimeUpdates.PruneLogs();
            lock (_gate)
            {
                _result = new(true, RuntimeVersion.Display(here), notes);
            }

            return;
        }

        HubLog.Write(Tag, $"the runtime update to {p.Version} did not go in (runtime here {here ?? "none"}): {UpdatePending.LogReason(p.LogPath) ?? "no reason in the log"}");
        lock (_gate)
        {
            _result = new(false, RuntimeVersion.Display(p.Version), notes, reason);

            // the package is still here and verified: offer it again without a new download
            if (UpdateFeed.Matches(p.InstallerPath, p.Package))
            {
                _package = p.Package;
                _installer = p.InstallerPath;
                // The rebuilt manifest carries only what Install and Snapshot read: version, notes
                // and this one package under "all".
                _manifest = new(_config?.Channel ?? "", p.Version, null, p.Notes,
                    new Dictionary<string, UpdatePackage> { ["all"] = p.Package }, new Dictionary<string, string>())
                {
                    Component = "runtime",
                };
                // This sets the state directly without notifying, since it runs during Start
                // before clients are told anything.
                _state = "ready";
            }
        }
    }

    private void AlreadyThere(UpdateManifest manifest)
    {
        HubLog.Write(Tag, $"the runtime here is {Installed} already: nothing was installed");
        RuntimeUpdates.KeepOnly(null);
        lock (_gate)
        {
            _manifest = null;
            _package = null;
            _installer = null;
            _result = new(true, RuntimeVersion.Display(Installed), manifest.NotesFor(L.Language));
            Set("upToDate", null);
        }
    }

    // MARK: snapshot

    private StateDto Snapshot()
    {
        var available = _manifest is null || _package is null
            ? null
            : new AvailableDto(_manifest.Version, RuntimeVersion.Display(_manifest.Version), _manifest.Released,
                _manifest.NotesFor(L.Language), _package.Size);
        var here = Installed;
        return new(
            Configured: _config is not null,
            CanInstall: _config?.CanInstall == true,
            Current: here is null ? null : RuntimeVersion.Display(here),
            State: _state,
            Available: available,
            Progress: _progress is { } p ? new(p.Received, p.Total) : null,
            Error: _error,
            Needs: _needs,
            LastChecked: _lastChecked,
            Result: _result);
    }

    /// <summary>The state only moves on explicit callers (start / check / install outcome) and on completed downloads.</summary>
    private void Set(string newState, string? error)
    {
        _state = newState;
        _error = error;
        Notify(force: true);
    }

    private void Notify(bool force)
    {
        var now = Environment.TickCount64;
        // Forced notifications always go out; progress ones are throttled to one per 250 ms, the
        // time measured from the last sent notification of either kind.
        if (!force && now - _lastNotify < 250) // download progress, arriving many times a second
        {
            return;
        }

        _lastNotify = now;
        _hub.Server.Notify("runtime.update.changed", Snapshot());
    }

    /// <summary>
    /// Falls back from the exact language to "zh-CN" for any Chinese variant or "en" otherwise,
    /// then to any note, then to an empty string.
    /// </summary>
    private static string NotesFor(Dictionary<string, string> notes) =>
        notes.GetValueOrDefault(L.Language)
        ?? notes.GetValueOrDefault(L.Language.StartsWith("zh", StringComparison.Ordinal) ? "zh-CN" : "en")
        ?? notes.Values.FirstOrDefault()
        ?? "";

    public sealed record AvailableDto(string Version, string Display, string Released, string Notes, long Size);

    public sealed record ProgressDto(long Received, long Total);

    public sealed record ResultDto(bool Updated, string Version, string Notes, string? Reason = null);

    public sealed record StateDto(
        bool Configured,
        bool CanInstall,
        string? Current,
        string State,
        AvailableDto? Available,
        ProgressDto? Progress,
        string? Error,
        string? Needs,
        DateTime? LastChecked,
        ResultDto? Result);

    public sealed record InstallResult(bool Started, string? Error = null);
}
