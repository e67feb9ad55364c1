using System.Diagnostics;
using System.Runtime.Versioning;
using Link.Backend.Rpc;
using Link.Core.Checks;
using Link.Core.Glasses;
using Link.Core.Health;
using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Runtime;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>View service: the Devices page. Reports connection, firmware and
/// display state, runs the end-user checks and their fixes, and offers the
/// repair and restart actions.</summary>
[SupportedOSPlatform("windows")]
public sealed class DevicesService(HubState state)
{
    readonly HubState _state = state;

    public record FirmwareDto(string Version, string Display, DateTime? ReadAt);
    public record DisplayDto(int Width, int Height, int Hz);
    public record DevicesPoll(bool Connected, FirmwareDto? Firmware, DisplayDto? Display, DisplayDto? PanelMode);

    [JsonRpcMethod("devices.poll")]
    public DevicesPoll Poll()
    {
        IDeviceHost h = _state.Host;
        UsbDeviceInfo? dev = null;
        FirmwareReading? fw = null;
        DisplayInfo? display = null;
        try { dev = GlassesCatalog.FindGlasses(h.GetUsbDevices()); }
        catch { }
        try { fw = dev is null ? null : RuntimeFirmwareLog.Shared.Latest(dev.Pid); }
        catch { }
        try
        {
            // The glasses' display is matched by name, or by a 1200-high panel at 1920 or 3840
            // wide; it is only looked for once the USB device is found.
            display = dev is null ? null
                : h.GetDisplays().FirstOrDefault(x => x.FriendlyName.Contains("VITURE", StringComparison.OrdinalIgnoreCase)
                                                      || (x.Height == 1200 && (x.Width == 1920 || x.Width == 3840)));
        }
        catch { }

        // The panel mode the runtime last reported, if any.
        var panel = _state.Health.PanelMode;

        return new DevicesPoll(
            dev is not null,
            fw is null ? null : new FirmwareDto(fw.Version, FirmwareUpdates.DisplayVersion(fw.Version), fw.ReadAt),
            display is null ? null : new DisplayDto(display.Width, display.Height, display.RefreshHz),
            panel is null ? null : new DisplayDto(panel.Value.Width, panel.Value.Height, panel.Value.Hz));
    }

    /// <summary>The USB, driver, display and adapter lines shown for the computer.</summary>
    public record ComputerInfo(string UsbLine, string DriverLine, string DisplayLine, string AdapterLine);

    /// <summary>Describes how the computer sees the glasses: USB ids, driver,
    /// display mode and the graphics adapter.</summary>
    [JsonRpcMethod("devices.computer")]
    public ComputerInfo Computer()
    {
        IDeviceHost h = _state.Host;
        UsbDeviceInfo? dev = null;
        DisplayInfo? display = null;
        try { dev = GlassesCatalog.FindGlasses(h.GetUsbDevices()); }
        catch { }
        try
        {
            // Unlike Poll, the display is looked up even without the USB device, so a panel seen
            // before USB enumeration still shows its mode.
            display = h.GetDisplays().FirstOrDefault(x => x.FriendlyName.Contains("VITURE", StringComparison.OrdinalIgnoreCase)
                                                          || (x.Height == 1200 && (x.Width == 1920 || x.Width == 3840)));
        }
        catch { }
        string usb = dev is null ? "—" : $"VID {dev.Vid:X4} · PID {dev.Pid:X4}";
        string drv = string.IsNullOrEmpty(dev?.Driver) ? "—" : dev!.Driver!;
        string dispLine, adapter;
        if (display is null)
        {
            // Glasses on USB but no matching display yet gets a "not yet" line rather than a dash.
            dispLine = dev is null ? "—" : L.T("devices.display.notYet");
            adapter = "—";
        }
        else
        {
            // A 3840-wide side-by-side frame only ever belongs to 3D.
            string mode = display.Width == 3840 ? "3D" : "2D";
            dispLine = L.F("devices.display.mode", mode, display.Width, display.Height, display.RefreshHz);
            adapter = string.IsNullOrEmpty(display.AdapterName) ? "—" : display.AdapterName!;
        }
        return new ComputerInfo(usb, drv, dispLine, adapter);
    }

    /// <summary>Opens the firmware update page: through the shell's browser first,
    /// falling back to the host when the shell can't.</summary>
    [JsonRpcMethod("devices.openFirmwarePage")]
    public async Task OpenFirmwarePage()
    {
        // A false reply or any failure from the shell falls through to the host opening the page
        // itself.
        try { if (await _state.Server.AskAsync<bool>("shell.openInBrowser", new { url = "https://www.viture.com/firmware/update" })) return; } catch { }
        _state.Host.OpenUrl("https://www.viture.com/firmware/update");
    }

    // ---- checks ------------------------------------------------------------------

    readonly IReadOnlyList<ICheck> _endUserChecks =
        StandardChecks.Create().Where(c => c.ForEndUsers).ToList();
    readonly SemaphoreSlim _checkGate = new(1, 1);
    readonly SemaphoreSlim _repairGate = new(1, 1);

    IReadOnlyList<(ICheck Check, CheckResult Result)> _last =
        Array.Empty<(ICheck, CheckResult)>();

    /// <summary>The results of the last end-user check run.</summary>
    public IReadOnlyList<(ICheck Check, CheckResult Result)> LastEndUserResults => _last;

    /// <summary>A check's outcome as sent to View.</summary>
    public record CheckDto(
        string Id,
        string Title,
        string FixLabel,
        string Status,
        string Summary,
        string Detail,
        string? SettingsSection);

    /// <summary>Runs the end-user checks one after another; the display check is
    /// left out while the glasses are away or changing state, and in direct mode.</summary>
    [JsonRpcMethod("devices.checks")]
    public async Task<IReadOnlyList<CheckDto>> RunEndUserChecks(CancellationToken ct)
    {
        // Serializes runs so two pages or a fix and a poll can't interleave checks against the
        // same context.
        await _checkGate.WaitAsync(ct);
        try
        {
            var context = _state.CheckContext;
            // Drops cached runtime state so each run reads it fresh rather than reusing what the
            // previous run saw.
            context.InvalidateRuntime();
            List<ICheck> checks;
            // Any of these health codes means the glasses are missing or mid-transition, so the
            // display check would only report a spurious failure; direct mode also leaves it out.
            bool checkDisplay = _state.Health.Current.Code is not ("no-glasses" or "recovering" or "driver-missing"
                                                               or "in-xr" or "app-in-xr" or "switching"
                                                               or "attaching" or "starting" or "reconnecting")
                                && !_state.Health.DirectMode;
            // Only "glasses.display" is ever filtered; every other end-user check runs regardless
            // of state.
            checks = [.. _endUserChecks.Where(c => checkDisplay || c.Id != "glasses.display")];
            var list = new List<(ICheck Check, CheckResult Result)>();
            foreach (var check in checks)
            {
                // A check that throws is dropped from the results rather than reported, so the
                // returned list can be shorter than the set of end-user checks. A cancelled run ends here.
                try { list.Add((check, await check.RunAsync(context, ct))); }
                catch when (!ct.IsCancellationRequested) { /* never let one check error break the page */ }
            }
            // Replaced only after a full run, so LastEndUserResults never shows a half-finished
            // list; a cancelled run leaves the previous results in place.
            _last = list;
            return [.. list.Select(x => Dto(x.Check, x.Result))];
        }
        finally { _checkGate.Release(); }
    }

    public static CheckDto Dto(ICheck c, CheckResult r)
    {
        return new CheckDto(
            c.Id,
            c.Title,
            c.FixLabel,
            r.Status.ToString().ToLowerInvariant(),
            r.Summary,
            r.Detail,
            (c as ISettingsFix)?.SettingsSection);
    }

    // ---- repair ------------------------------------------------------------------

    /// <summary>Runs one check's fixer and then re-runs the checks; a failing
    /// fixer never stops the re-check.</summary>
    [JsonRpcMethod("devices.fix")]
    public async Task<IReadOnlyList<CheckDto>> Fix(string id, CancellationToken ct)
    {
        var check = _endUserChecks.FirstOrDefault(c => c.Id == id);
        if (check is not null)
            try { await check.FixAsync(_state.CheckContext, ct); } catch { }
        // Runs inside the check gate on its own; the fixer above runs outside it, so a fix can
        // overlap a check run started elsewhere.
        var results = await RunEndUserChecks(ct);
        // An unknown id still re-runs the checks but reports no self-check result, since no fix
        // was attempted.
        if (check is not null)
        {
            // Compares against the lowercased status string produced by Dto.
            var remaining = results.Where(c => c.Status == "fail").Select(c => c.Id).ToList();
            DiagService.SelfCheckEnded(remaining, true);
        }
        return results;
    }

    /// <summary>Stops the runtime and brings it back through its manifest, then
    /// reports the health snapshot. Only in dev mode, and never while a firmware
    /// update is busy.</summary>
    [JsonRpcMethod("devices.repair")]
    public async Task<HealthService.HealthSnapshot> Repair(CancellationToken ct)
    {
        // Outside dev mode, or while a firmware update is busy, the current snapshot is returned
        // unchanged and the runtime is left alone.
        if (!_state.DevModeFromArgs)
            return _state.Services.OfType<HealthService>().First().Snapshot();
        if (FirmwareService.Instance?.Busy == true)
            return _state.Services.OfType<HealthService>().First().Snapshot();

        // Waiting here can be cancelled; if it is, the finally block never runs and no repairing
        // notice is sent.
        await _repairGate.WaitAsync(ct);
        try
        {
            _state.Server.Notify("devices.repairing", new { repairing = true });
            // Read before stopping the runtime, while the runtime information still describes it.
            var manifest = _state.CheckContext.Runtime.Viture?.ManifestPath;
            try
            {
                await RuntimeRestart.StopAsync(_state.Host, ct);
                // With no manifest the runtime is only stopped, not brought back.
                if (manifest is not null)
                    await RuntimeConnection.Instance.EnsureAsync(manifest, TimeSpan.FromSeconds(30));
                _state.Health.Refresh();
            }
            catch { }
            return _state.Services.OfType<HealthService>().First().Snapshot();
        }
        finally
        {
            // Sent in finally so View always leaves the repairing state, even on cancellation or
            // failure.
            _state.Server.Notify("devices.repairing", new { repairing = false });
            _repairGate.Release();
        }
    }

    /// <summary>Turns off hardware-accelerated GPU scheduling and restarts Windows.
    /// If the switch fails, says so instead of restarting.</summary>
    [JsonRpcMethod("devices.turnOffHags")]
    public async Task<TurnOffHagsResult> TurnOffHags(CancellationToken ct)
    {
        var (ok, error) = await HagsSwitch.TurnOffAsync(ct);
        if (!ok)
        {
            HubLog.Write("health", $"turning off hardware-accelerated GPU scheduling failed: {error}");
            return new TurnOffHagsResult(false, error);
        }

        // HagsSwitch has already succeeded here, so the restart is what finishes the change.
        HubLog.Write("health", "hardware-accelerated GPU scheduling turned off (HwSchMode = 1): restarting Windows");
        return await RestartWindowsAsync(ct);
    }

    /// <summary>Restarts Windows to finish turning off GPU scheduling.</summary>
    [JsonRpcMethod("devices.restartWindows")]
    public Task<TurnOffHagsResult> RestartWindows(CancellationToken ct)
    {
        HubLog.Write("health", "restarting Windows to finish turning off hardware-accelerated GPU scheduling");
        return RestartWindowsAsync(ct);
    }

    async Task<TurnOffHagsResult> RestartWindowsAsync(CancellationToken ct)
    {
        // Stop the runtime first so it isn't left running against a GPU mode that
        // is about to change; Windows would kill it anyway, but not cleanly.
        try { await RuntimeRestart.StopAsync(_state.Host, ct); } catch { }

        try
        {
            // "/r /t 0" reboots at once; success means only that shutdown.exe was started, not
            // that the restart happened.
            var psi = new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            return new TurnOffHagsResult(true, "");
        }
        catch (Exception ex)
        {
            HubLog.Write("health", $"could not restart Windows: {ex.Message}");
            return new TurnOffHagsResult(false, ex.Message);
        }
    }

    public record TurnOffHagsResult(bool Ok, string Message);
}
