using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Link.Core;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Updates;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>
/// Checks the update feed for a newer Hub, downloads the package and hands it to the
/// installer. Off when there is no <c>update.json</c> and no <c>LIQUID_UPDATE_FEED</c>.
///
/// <para>A timer checks a minute after start and every six hours after that; a check can
/// also be asked for by hand.</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class UpdateService : IHubService, IDisposable
{
    public sealed record AvailableDto(string Version, string Released, string Notes, long Size);
    public sealed record ProgressDto(long Received, long Total);

    public sealed record ResultDto(bool Updated, string Version, string Notes, string? Reason);

    public sealed record StateDto(bool Configured, bool CanInstall, string Current, string Channel,
        string State, AvailableDto? Available, ProgressDto? Progress, string? Error,
        DateTime? LastChecked, ResultDto? Result);

    /// <summary>Whether the installer was started, and if not, why.</summary>
    public sealed record InstallResult(bool Started, string? Error);

    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);

    /// <summary>How long to wait after a download stops before trying again.</summary>
    private static readonly TimeSpan[] Retries =
    {
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30),
    };

    /// <summary>How many times a package is downloaded and rejected before we stop asking
    /// and say so out loud. A server that serves the wrong bytes once is news.</summary>
    private const int MaxIntegrityFailures = 3;

    private HubState _hub;
    private readonly object _gate = new();
    private readonly HttpClient _http = CreateHttp();
    private readonly CancellationTokenSource _stop = new();

    private UpdateConfig? _config;
    private string _state;
    private UpdateManifest? _manifest;
    private UpdatePackage? _package;
    private string? _installer;
    private (long Received, long Total)? _progress;
    private string? _error;
    private DateTime? _lastChecked;
    private ResultDto? _result;
    private int _integrityFailures;
    private int _networkFailures;
    private Task? _download;
    private Timer? _timer;
    private FileStream? _held;
    private long _lastNotify;
    private int _checking; //1 while a check is in flight, so the timer cannot stack two
    private bool _autoChecked; //Whether an automatic check has already run this session

    public UpdateService(HubState state)
    {
        _hub = state;
        _state = "idle";
    }

    /// <summary>This Hub's version number, as text because everything on the wire is.</summary>
    private static string Current => AppVersion.Current;

    /// <summary>A run from a source checkout rather than an installed Hub.</summary>
    private static bool DeveloperBuild => LinkPaths.IsDeveloperBuild;

    /// <summary>The mirrors configured next to the feed, for the log.</summary>
    private static string Mirrors(UpdateConfig c)
        => c.Mirrors.Count > 0 ? " + mirror(s) " + string.Join(", ", c.Mirrors) : "";

    private void TrackInstallFail(string step, string code, string to, UpdatePackage package)
    {
        _hub.Analytics?.Event("update:install_fail", new JsonObject
        {
            ["component"] = "app",
            ["from"] = Current,
            ["to"] = to,
            ["is_patch"] = package.From != null,
            ["step"] = step,
            ["error_code"] = code,
        }, false);
    }

    public bool Configured => _config != null;

    public void Start()
    {
        _config = UpdateConfig.Load();
        EvaluatePending();

        int removed = UpdateDownloads.RemoveNotNewerThan(LinkPaths.UpdatesDir, Current);
        if (removed > 0)
            HubLog.Write("update", $"removed {removed} downloaded update(s) for {Current} or older");
        ForgetPatchFailure(Current);

        if (_config == null)
        {
            HubLog.Write("update", "no update.json and no LIQUID_UPDATE_FEED: the updater is off");
            return;
        }

        HubLog.Write("update",
            $"feed {_config.ManifestUrl}{Mirrors(_config)} ({_config.Source}), Hub {Current}{(DeveloperBuild ? " developer build" : "")}");
        _timer = new Timer(_ => _ = CheckAsync(false), null, FirstCheck, Every);
    }

    // ---------------------------------------------------------------- analytics

    /// <summary>One report per check that ran. <paramref name="trigger"/> separates the start
    /// of a session from a click from the daily check, and the result separates "there is
    /// something new" from "up to date" from a failure, which carries an error code.</summary>
    internal static void TrackCheck(string component, string result, string trigger,
        Exception? error = null)
    {
        var p = new JsonObject { ["component"] = component, ["result"] = result, ["trigger"] = trigger };
        if (error != null) p["error_code"] = UpdateCheckError.Code(error);
        AnalyticsService.Current?.Event("update:version_check", p);
    }

    /// <summary>
    /// A click says <c>user</c>; the first automatic check of a session says <c>start</c>,
    /// the ones after it <c>daily</c>.
    /// </summary>
    internal static string CheckTrigger(bool manual, ref bool autoChecked)
    {
        if (manual) return "user";
        if (autoChecked) return "daily";
        autoChecked = true;
        return "start";
    }

    private async Task CheckAsync(bool manual)
    {
        if (_config == null) { return; }

        // One update check at a time. Without this, the timer and a click
        // can walk the feed simultaneously and both find the same new version.
        if (Interlocked.Exchange(ref _checking, 1) == 1) { return; }

        string trigger = CheckTrigger(manual, ref _autoChecked);
        try
        {
            UpdateManifest manifest;
            UpdatePackage? package;
            bool fresh;
            string before;
            lock (_gate)
            {
                before = _state;
                // A check during a download or an install would replace the manifest and package
                // underneath them, so it returns without changing the state.
                if (before == "downloading" || before == "installing") return;
                // Only a click shows "checking"; an automatic check stays invisible unless it
                // finds something.
                if (manual) Set("checking");
            }

            try
            {
                manifest = await UpdateFeed.FetchAsync(_http, _config, _stop.Token);
            }
            catch (Exception e) when (e is not OperationCanceledException || !_stop.IsCancellationRequested)
            {
                HubLog.Write("update", "check failed: " + e.Message);
                TrackCheck("app", "fail", trigger, e);
                lock (_gate)
                {
                    _lastChecked = DateTime.UtcNow;
                    //An automatic check that fails must not say so out loud: the state it
                    //found stays as it was.
                    if (manual) Set(_installer != null ? "ready" : "failed",
                        L.F("lq.update.checkFailed", Reason(e)));
                    else Set(before == "checking" ? "idle" : before, _error);
                }
                return;
            }

            package = manifest.PackageFor(DeveloperBuild, Current, PatchFailed(manifest.Version));
            // Something is offered only when the feed is strictly newer and carries a package for
            // this kind of build.
            fresh = AppVersion.Compare(manifest.Version, Current) > 0 && package != null;

            TrackCheck("app", fresh ? "available" : "up_to_date", trigger);

            lock (_gate)
            {
                _lastChecked = DateTime.UtcNow;
                if (!fresh)
                {
                    HubLog.Write("update",
                        $"checked: {manifest.Version} on the feed, {Current} here: up to date");
                    //A stale manifest would otherwise sit around being offered.
                    _manifest = null; _package = null; _installer = null;
                    // With nothing newer, every downloaded version can go.
                    UpdateDownloads.KeepVersion(LinkPaths.UpdatesDir, null);
                    Set("upToDate");
                    return;
                }

                // The same version with a different hash counts as a new package, so a republished
                // file is downloaded again rather than trusting the old one.
                if (_manifest?.Version != manifest.Version || _package?.Sha256 != package!.Sha256)
                {
                    HubLog.Write("update",
                        $"checked: {manifest.Version} available ({(package!.From != null ? "update from " + package.From : "full installer")}, {package.Size} bytes), {Current} here");
                    _networkFailures = 0;
                    // A different package shows up: the installer we had, downloaded for
                    // the previous one, does not apply any more.
                    _installer = null;
                }
                // A fresh check gives the feed another three tries at serving matching bytes.
                _integrityFailures = 0;
                _manifest = manifest;
                _package = package;

                // Already downloaded for this exact package: no second download.
                if (_installer != null) { Set("ready"); return; }
                else
                {
                    Set("available");
                }
            }
            // Runs outside the lock because StartDownload takes the lock itself.
            StartDownload();
        }
        finally { Interlocked.Exchange(ref _checking, 0); }
    }

    private void StartDownload()
    {
        UpdateManifest manifest;
        UpdatePackage package;
        UpdateConfig config;
        lock (_gate)
        {
            // At most one download at a time; a check while one runs leaves it alone.
            if (_download is { IsCompleted: false }) return;
            if (_installer != null || _manifest == null || _package == null || _config == null) return;
            // After three rejected downloads this stops until a check resets the count.
            if (_integrityFailures >= MaxIntegrityFailures) return;
            (manifest, package, config) = (_manifest, _package, _config);
            // The fields are copied under the lock so the download keeps working on the package it
            // started with even if a later check swaps them.
            _download = Task.Run(() => DownloadAsync(manifest, package, config));
        }
    }

    private async Task DownloadAsync(UpdateManifest manifest, UpdatePackage package, UpdateConfig config)
    {
        var directory = Path.Combine(LinkPaths.UpdatesDir, manifest.Version);
        var target = Path.Combine(directory, package.FileName(config.ManifestUrl));

        //Only the version being downloaded right now survives: older downloads and
        //stray files next to this one are removed.
        void PruneStale()
        {
            UpdateDownloads.KeepVersion(LinkPaths.UpdatesDir, manifest.Version);
            UpdateDownloads.KeepFile(directory, Path.GetFileName(target));
        }
        PruneStale();

        lock (_gate) { _progress = (0, package.Size); Set("downloading"); }

        try
        {
            var progress = new Progress<(long Received, long Total)>(p =>
            {
                // Progress posts to the pool, so a report can land after the download ended.
                lock (_gate) { if (_state != "downloading") return; _progress = p; Notify(false); }
            });
            await UpdateFeed.DownloadAsync(_http, UpdateFeed.PackageUrls(manifest, package, config, "app"),
                package, target, progress, _stop.Token);
            HubLog.Write("update", "downloaded " + manifest.Version + ": " + target);
            lock (_gate)
            {
                // A check that found a different version or package while this ran wins; this file
                // is not offered for it. The same package found again keeps it.
                if (_manifest?.Version != manifest.Version || _package?.Sha256 != package.Sha256) return;
                _installer = target;
                _progress = null;
                _networkFailures = 0;
                Set("ready");
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (UpdateIntegrityException e)
        {
            int failures;
            lock (_gate)
            {
                failures = ++_integrityFailures;
                _progress = null;
                Set(failures >= MaxIntegrityFailures ? "failed" : "available",
                    failures >= MaxIntegrityFailures ? L.T("lq.update.integrity") : null);
            }
            HubLog.Write("update", $"download of {manifest.Version} rejected ({failures}/{MaxIntegrityFailures}): {e.Message}");
            TrackInstallFail("verify", "hash_mismatch", manifest.Version, package);
            // A rejected download is retried after five seconds, not on the network back-off.
            if (failures < MaxIntegrityFailures) StartDownloadLater(TimeSpan.FromSeconds(5));
        }
        catch (Exception e)
        {
            TimeSpan wait;
            lock (_gate)
            {
                // The first failure waits one minute, the second five, and every later one thirty,
                // since the index is capped at the last entry; the counter resets only on a
                // successful download or a different package.
                wait = Retries[Math.Min(_networkFailures++, Retries.Length - 1)];
                _progress = null;
                Set("available", L.F("lq.update.downloadFailed", Reason(e)));
            }
            HubLog.Write("update",
                $"download of {manifest.Version} stopped: {e.Message}; again in {wait.TotalMinutes:0} min");
            TrackInstallFail("download",
                e is HttpRequestException { StatusCode: { } code } ? $"http_{(int)code}" : "network",
                manifest.Version, package);
            StartDownloadLater(wait);
        }
    }

    /// <summary>
    /// A failed download is retried after a wait rather than on the next feed check.
    /// </summary>
    private void StartDownloadLater(TimeSpan wait)
        => Task.Delay(wait, _stop.Token).ContinueWith(t => { if (!t.IsCanceled) StartDownload(); },
            TaskScheduler.Default);

    // ------------------------------------------------------------ after an update

    /// <summary>
    /// An install started by an earlier run: reads what it left behind and says whether it
    /// went in; a restart that nobody asked for is worth being able to explain later.
    /// </summary>
    private void EvaluatePending()
    {
        var pending = UpdatePending.Load(LinkPaths.UpdatesDir);
        if (pending == null) return;

        var (ok, reason) = pending.Evaluate(Current);
        var notes = NotesFor(pending.Notes);

        var installEnd = new JsonObject
        {
            ["component"] = "app",
            ["to"] = pending.Version,
            ["is_patch"] = pending.Package.From != null,
            ["result"] = ok ? "ok"
                : pending.Package.From != null && UpdatePending.PatchUnusable(pending.LogPath)
                    ? "patch_unusable" : "failed",
        };
        if (pending.Package.From != null) installEnd["from"] = pending.Package.From;
        // A failed install is sent with the flag set to true, a successful one with false.
        _hub.Analytics?.Event("update:install_end", installEnd, !ok);

        // Cleared before acting on it, so each pending install is reported once however this run
        // ends.
        UpdatePending.Clear(LinkPaths.UpdatesDir);

        // The installer passes this flag when it relaunches the Hub, so the log can tell such a
        // start from a manual one.
        var automatic = _hub.Args.Contains("--after-update", StringComparer.OrdinalIgnoreCase);
        if (ok)
        {
            //Installer logs from earlier updates are pruned so only the recent ones stay.
            HubLog.Write("update",
                $"updated to {Current} (was installing {pending.Version}){(automatic ? ", started by the installer" : "")}");
            UpdateDownloads.KeepVersion(LinkPaths.UpdatesDir, null);
            ForgetPatchFailure(null);
            UpdateLogs.Prune(LinkPaths.UpdatesDir);
            lock (_gate) _result = new ResultDto(true, Current, notes, null);
            return;
        }

        //When a patch could not be used here, the next check offers the full installer
        //for this version instead of the same patch.
        HubLog.Write("update",
            $"the update to {pending.Version} did not go in (still {Current}): {reason ?? "no reason in the log"}");

        if (pending.Package.From != null && UpdatePending.PatchUnusable(pending.LogPath))
        {
            FallBackToFull(pending.Version, pending.InstallerPath);
            lock (_gate)
                _result = new ResultDto(false, pending.Version, notes, L.T("lq.update.patchUnusable"));
            // Runs a check straight away so the full installer is fetched without waiting for the
            // timer.
            _ = Task.Run(() => CheckAsync(false));
            return;
        }

        lock (_gate)
        {
            _result = new ResultDto(false, pending.Version, notes, UpdatePending.UserReason(pending.LogPath));
            //If the downloaded file still matches its package, offering it again is a click
            //away. Whether it still matches is not proven from its name: it is re-hashed.
            if (UpdateFeed.Matches(pending.InstallerPath, pending.Package))
            {
                _package = pending.Package;
                _installer = pending.InstallerPath;
                // Rebuilds just enough manifest to offer the file again, under the key for this
                // build kind.
                _manifest = new UpdateManifest(_config?.Channel ?? "", pending.Version, null, pending.Notes,
                    new Dictionary<string, UpdatePackage> { [DeveloperBuild ? "dev" : "user"] = pending.Package },
                    new Dictionary<string, string>());
                // Set directly rather than through Set: this runs from Start before the timer, and
                // no notify is sent from here.
                _state = "ready";
            }
        }
    }

    /// <summary>Names the version whose patch could not be used here.</summary>
    private static string PatchFailedFile => Path.Combine(LinkPaths.UpdatesDir, "patch-failed.txt");

    /// <summary>Has this version's patch already failed here?</summary>
    private static bool PatchFailed(string version)
    {
        try { return File.Exists(PatchFailedFile) && File.ReadAllText(PatchFailedFile).Trim() == version; }
        catch { return false; }
    }

    private static void MarkPatchFailed(string version)
    {
        try
        {
            Directory.CreateDirectory(LinkPaths.UpdatesDir);
            File.WriteAllText(PatchFailedFile, version);
        }
        catch { }
    }

    /// <summary>
    /// The patch for <paramref name="version"/> cannot be used here: remember that, so the
    /// feed is asked for the full installer next time, and drop the patch.
    /// </summary>
    private static void FallBackToFull(string version, string updatePackage)
    {
        MarkPatchFailed(version);
        try { File.Delete(updatePackage); } catch { }
        HubLog.Write("update", $"the update package to {version} cannot be used here: {version} will come as the full installer");
    }

    /// <summary>
    /// Drops the marker once this Hub is at or past the version it names, or always when
    /// <paramref name="upTo"/> is null.
    /// </summary>
    private static void ForgetPatchFailure(string? upTo)
    {
        try
        {
            if (!File.Exists(PatchFailedFile)) return;
            // Keeps the marker while it names a version newer than this Hub; e.g. marker 2.4.0
            // with Hub 2.3.0 stays, with Hub 2.4.0 it goes.
            if (upTo == null || AppVersion.Compare(File.ReadAllText(PatchFailedFile).Trim(), upTo) <= 0)
                File.Delete(PatchFailedFile);
        }
        catch { }
    }

    private StateDto Snapshot() => new(
        Configured: _config != null,
        CanInstall: _config?.CanInstall == true,
        Current: Current,
        Channel: _config?.Channel ?? "",
        State: _state,
        Available: _manifest == null || _package == null ? null
            : new AvailableDto(_manifest.Version, _manifest.Released, _manifest.NotesFor(L.Language), _package.Size),
        Progress: _progress is { } p ? new ProgressDto(p.Received, p.Total) : null,
        Error: _error,
        LastChecked: _lastChecked,
        Result: _result);

    private void Set(string newState, string? error = null)
    {
        _state = newState; _error = error; Notify(true);
    }

    private void Notify(bool force)
    {
        long now = Environment.TickCount64;
        // Progress callbacks arrive far more often than the UI needs; unforced notifies are
        // dropped if the last one went out under 250 ms ago, while state changes pass force and
        // always go out.
        if (!force && now - _lastNotify < 250) return;
        _lastNotify = now;
        _hub.Server.Notify("update.changed", Snapshot());
    }

    private static string NotesFor(Dictionary<string, string> notes)
        => notes.GetValueOrDefault(L.Language)
            ?? notes.GetValueOrDefault(L.Language.StartsWith("zh", StringComparison.Ordinal) ? "zh-CN" : "en")
            ?? notes.Values.FirstOrDefault()
            ?? "";

    internal static string Reason(Exception e) => e switch
    {
        // Integrity and package-shape failures can travel as FormatException. They must be
        // checked before the general .NET exception branches below, otherwise the user-facing
        // reason regresses to a raw internal message.
        UpdateIntegrityException or FormatException => L.T("lq.update.untrusted"),
        HttpRequestException { StatusCode: var code } when code != null => L.F("lq.update.serverError", (int)code),
        HttpRequestException { InnerException: System.Net.Sockets.SocketException } => L.T("lq.update.unreachable"),
        HttpRequestException or IOException => L.T("lq.update.connectionLost"),
        TimeoutException or TaskCanceledException => L.T("lq.update.timeout"),
        Win32Exception w => w.Message,
        _ => e.Message,
    };

    /// <summary>
    /// One client for the manifest and the packages. No overall timeout, so a slow download
    /// of a large package is not cut off mid-way; a connect that hangs gives up after
    /// 15 seconds.
    /// </summary>
    internal static HttpClient CreateHttp()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        };
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DorviviaLiquidHub");
        return client;
    }

    // ----------------------------------------------------------------- cleanup

    public void Dispose()
    {
        _stop.Cancel();
        _timer?.Dispose();
        _http.Dispose();
    }

    /// <summary>The updater's current state, for the UI.</summary>
    [JsonRpcMethod("update.state")]
    public StateDto GetState() { lock (_gate) return Snapshot(); }

    [JsonRpcMethod("update.check")]
    public async Task<StateDto> Check()
    {
        await CheckAsync(manual: true);
        return GetState();
    }

    /// <summary>
    /// Starts the downloaded installer, after checking the file against its package once
    /// more and keeping it open so it cannot change underneath the installer.
    /// </summary>
    [JsonRpcMethod("update.install")]
    public InstallResult Install()
    {
        UpdateConfig? config;
        UpdatePackage package;
        UpdateManifest manifest;
        string installer;
        Process process;
        lock (_gate)
        {
            config = _config;
            if (config == null || !config.CanInstall) return new InstallResult(false, L.T("lq.update.cannotInstall"));

            // A device update and a Hub update are not the same machine. The Hub
            // restarting into a new version would drop a running firmware update
            // on the floor.
            if (FirmwareService.Instance?.Busy == true) return new InstallResult(false, L.T("devices.fw.busyNoInstall"));

            if (_state != "ready" || _manifest == null || _package == null || _installer == null)
                return new InstallResult(false, L.T("lq.update.notReady"));
            (manifest, package, installer) = (_manifest, _package, _installer);
            // Taken now, so a second request (a double click) no longer finds it ready.
            _state = "installing";
        }

        // The returned stream holds the file open, so what is run is what was just hashed.
        var held = UpdateFeed.OpenVerified(installer, package);
        if (held == null)
        {
            //Changed on disk since the check (someone tampered with it, or a stray copy of
            //an older build): download it again.
            HubLog.Write("update", $"{installer} no longer matches the manifest; downloading again");
            TrackInstallFail("verify", "hash_mismatch", manifest.Version, package);
            try { File.Delete(installer); } catch { }
            // The failing file is dropped and the state reset before StartDownload, which refuses
            // while an installer is set.
            lock (_gate) { _installer = null; Set("available"); }
            StartDownload();
            return new InstallResult(false, L.T("lq.update.redownload"));
        }

        var log = Path.Combine(LinkPaths.UpdatesDir, "install-" + manifest.Version + ".log");
        // An old log from an earlier attempt at this version would be misread as this run's
        // outcome.
        try { File.Delete(log); } catch { }

        //Recorded before the installer starts: if it works, this Hub is gone before it
        //could say so, and the next run reads this back.
        new UpdatePending(manifest.Version, installer, log, DateTime.UtcNow, package,
                new Dictionary<string, string>(manifest.Notes))
            .Save(LinkPaths.UpdatesDir);

        try
        {
            var info = new ProcessStartInfo(installer)
            {
                UseShellExecute = true,
                Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE /LOG=\"" + log + "\"",
                WorkingDirectory = Path.GetDirectoryName(installer),
            };
            process = Process.Start(info) ?? throw new InvalidOperationException("no process");
        }
        catch (Exception e)
        {
            held.Dispose();
            lock (_gate) _state = "ready";
            // The installer never ran, so the next start must not read a pending install.
            UpdatePending.Clear(LinkPaths.UpdatesDir);
            HubLog.Write("update", "could not start " + installer + ": " + e.Message);
            TrackInstallFail("launch", "other", manifest.Version, package);
            return new InstallResult(false, e.Message);
        }

        HubLog.Write("update", $"installing {manifest.Version}: started {Path.GetFileName(installer)} (pid {process.Id}), log {log}");
        lock (_gate)
        {
            //One held file at a time: a second Install closes the first instead of keeping it.
            _held?.Dispose();
            _held = held;
            Set("installing");
        }

        //If the installer exits while this Hub is still running (elevation cancelled,
        //a failure), say so instead of waiting for a restart that will not come.
        _ = Task.Run(async () =>
        {
            // On shutdown the wait is cancelled and nothing is reported; the next run reads the
            // pending file instead.
            try { await process.WaitForExitAsync(_stop.Token); }
            catch { return; }

            int exit = process.ExitCode;
            //The pending is dropped unless the Hub actually restarts; the log still says why.
            UpdatePending.Clear(LinkPaths.UpdatesDir);
            lock (_gate)
            {
                _held?.Dispose();
                _held = null;
            }

            //The installer's own words, when it wrote a log.
            string? reason = UpdatePending.LogReason(log);
            HubLog.Write("update",
                $"the installer exited with {exit} while the Hub was still running{(reason != null ? ": " + reason : "")}");

            TrackInstallFail("launch",
                !File.Exists(log) ? "uac_canceled"
                    : exit != 0 && package.From != null && UpdatePending.PatchUnusable(log)
                        ? "patch_unusable" : $"exit_{exit}",
                manifest.Version, package);

            //The patch could not be used and the Hub is still the old build: ask for the
            //full installer instead of offering the same failing patch again.
            if (exit != 0 && package.From != null && UpdatePending.PatchUnusable(log))
            {
                FallBackToFull(manifest.Version, installer);
                lock (_gate)
                {
                    //The patch for this version is spent.
                    _installer = null;
                    _package = null;
                    _result = new ResultDto(false, manifest.Version, manifest.NotesFor(L.Language), L.T("lq.update.patchUnusable"));
                    Set("available");
                }
                // Asks the feed again so the full installer replaces the spent patch.
                _ = CheckAsync(false);
                return;
            }

            lock (_gate)
            {
                // Any other outcome keeps the same file ready so the user can try again; exit code
                // 0 clears the error.
                Set("ready", exit == 0 ? null
                    : !File.Exists(log) ? L.T("lq.update.cancelled")
                    : L.F("lq.update.installFailed", exit, UpdatePending.UserReason(log) ?? ""));
            }
        });

        return new InstallResult(true, null);
    }

    /// <summary>The restart notice has been shown, so drop it: the banner otherwise stays
    /// up for every session until the next check happens to find nothing newer.</summary>
    [JsonRpcMethod("update.dismissResult")]
    public void DismissResult()
    {
        lock (_gate) { _result = null; Notify(true); }
    }
}
