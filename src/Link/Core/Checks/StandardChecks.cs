using System.Diagnostics;
using System.Text.Json.Nodes;
using Link.Core.Benchmark;
using Link.Core.Glasses;
using Link.Core.Health;
using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.Runtime;
using Link.Core.WebXr;

namespace Link.Core.Checks;

/// <summary>The hub's self-checks, in the order the pages show them: the glasses on USB and as a display,
/// the brand runtime installed, active and running, then the developer-side GPU and benchmark checks.
/// Fresh instances each call; they hold no state between runs.</summary>
public static class StandardChecks
{
    public static IReadOnlyList<ICheck> Create() => new ICheck[]
    {
        new GlassesUsbCheck(), new GlassesDisplayCheck(), new RuntimeInstalledCheck(), new RuntimeActiveCheck(),
        new RuntimeRunningCheck(), new HagsCheck(), new BenchmarkCheck(),
    };

    /// <summary>The glasses' controller on USB, when it is plugged in.</summary>
    internal static UsbDeviceInfo? Glasses(CheckContext ctx) => GlassesCatalog.FindGlasses(ctx.Host.GetUsbDevices().Where(d => d.Present));

    /// <summary>The runtime's own status answer; null when it isn't running.</summary>
    internal static JsonObject? RuntimeStatus() => RuntimeTools.Ask(new JsonObject { ["cmd"] = "status" });
}

/// <summary>What every check shares: strings under `check.&lt;id&gt;.*`, and a fix that is applied only
/// while the check warns or fails and is followed by a fresh run.</summary>
abstract class Check : ICheck
{
    protected Check(string id, bool forEndUsers)
    {
        Id = id;
        ForEndUsers = forEndUsers;
    }

    public string Id { get; }
    public bool ForEndUsers { get; }
    public string Title => L.T($"check.{Id}.title");
    public string FixLabel => L.T($"check.{Id}.fix");

    public Task<CheckResult> RunAsync(CheckContext ctx, CancellationToken ct) => Task.Run(() => Run(ctx), ct);

    public async Task<CheckResult> FixAsync(CheckContext ctx, CancellationToken ct)
    {
        // A fix acts on the state as it is now, and what it changes is read fresh afterwards, the runtime
        // registration included.
        ctx.InvalidateRuntime();
        var before = await RunAsync(ctx, ct).ConfigureAwait(false);
        string? trouble = null;
        if (before.Status is CheckStatus.Warn or CheckStatus.Fail)
        {
            try { trouble = await ApplyAsync(ctx, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { trouble = e.Message; }
        }
        ctx.InvalidateRuntime();
        var after = await RunAsync(ctx, ct).ConfigureAwait(false);
        return trouble is null || after.Status == CheckStatus.Pass ? after : after with { Detail = L.Then(after.Detail, trouble) };
    }

    protected abstract CheckResult Run(CheckContext ctx);

    /// <summary>Applies the fix: null when done, else why it couldn't be (localized).</summary>
    protected abstract Task<string?> ApplyAsync(CheckContext ctx, CancellationToken ct);

    protected CheckResult Say(CheckStatus status, string outcome, params object?[] args) =>
        new(status, L.F($"check.{Id}.{outcome}", args), L.F($"check.{Id}.{outcome}.detail", args));

    /// <summary>Runs one of Windows' own tools; null when it exits 0.</summary>
    protected static async Task<string?> RunToolAsync(string exe, string args, CancellationToken ct)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true })!;
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            return p.ExitCode == 0 ? null : L.F("check.tool.failed", exe, p.ExitCode);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return L.F("check.tool.notRun", exe, e.Message); }
    }
}

/// <summary>The glasses' controller is on USB with its driver bound and no Device Manager problem.</summary>
sealed class GlassesUsbCheck() : Check("glasses.usb", true)
{
    protected override CheckResult Run(CheckContext ctx)
    {
        if (StandardChecks.Glasses(ctx) is not { } g) return Say(CheckStatus.Fail, "absent");
        if (g.ErrorCode is int code && code != 0) return Say(CheckStatus.Fail, "problem", code);
        if (g.Driver.Length == 0) return Say(CheckStatus.Fail, "noDriver");
        return Say(CheckStatus.Pass, "ok", GlassesCatalog.Lookup(g.Pid)?.Name ?? g.Name ?? $"0x{g.Pid:X4}");
    }

    // Restarting the device node makes Windows load its driver again; unplugged glasses only the user can fix.
    protected override Task<string?> ApplyAsync(CheckContext ctx, CancellationToken ct) =>
        StandardChecks.Glasses(ctx) is { } g
            ? RunToolAsync("pnputil", $"/restart-device \"{g.InstanceId}\"", ct)
            : Task.FromResult<string?>(L.T("check.glasses.usb.plugIn"));
}

/// <summary>Windows shows the glasses as their own display at the glasses' own resolution: 1920×1200, or
/// 3840×1200 side by side in 3D, at 60 Hz or more. Duplicating another screen gives some other mode.</summary>
sealed class GlassesDisplayCheck() : Check("glasses.display", true)
{
    protected override CheckResult Run(CheckContext ctx)
    {
        if (StandardChecks.Glasses(ctx) is null) return Say(CheckStatus.Skip, "noGlasses");
        var d = ctx.Host.GetDisplays().FirstOrDefault(x => XrAdapter.IsGlassesMonitor(x.FriendlyName));
        if (d is null)
            // In direct mode the runtime owns the panel and Windows doesn't list it.
            return StandardChecks.RuntimeStatus()?["directMode"]?.GetValue<bool>() == true
                ? Say(CheckStatus.Skip, "direct") : Say(CheckStatus.Fail, "absent");
        if (d.Height != 1200 || d.Width is not (1920 or 3840)) return Say(CheckStatus.Warn, "mode", d.Width, d.Height);
        if (d.RefreshHz < 60) return Say(CheckStatus.Warn, "slow", d.RefreshHz);
        return Say(CheckStatus.Pass, "ok", d.Width, d.Height, d.RefreshHz, d.AdapterName ?? "?");
    }

    // Extending the desktop gives the glasses their own display and their own mode back.
    protected override async Task<string?> ApplyAsync(CheckContext ctx, CancellationToken ct)
    {
        var trouble = await RunToolAsync("DisplaySwitch.exe", "/extend", ct).ConfigureAwait(false);
        if (trouble is null) await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false); // the mode change settles
        return trouble;
    }
}

/// <summary>The brand runtime is registered, with its manifest and its service on disk. It is installed
/// from the settings' About section, which is where the fix sends the user.</summary>
sealed class RuntimeInstalledCheck() : Check("runtime.installed", true), ISettingsFix
{
    public string? SettingsSection => "about";

    protected override CheckResult Run(CheckContext ctx) => ctx.Runtime.Viture switch
    {
        null => Say(CheckStatus.Fail, "absent"),
        { ManifestExists: false } v => Say(CheckStatus.Fail, "noManifest", v.ManifestPath),
        { ServiceExists: false } v => Say(CheckStatus.Fail, "noService", v.ServicePath ?? v.ManifestPath),
        var v => Say(CheckStatus.Pass, "ok", v.DisplayName, v.Version),
    };

    // Installing happens in settings; the fix itself only reads the registration again.
    protected override Task<string?> ApplyAsync(CheckContext ctx, CancellationToken ct) => Task.FromResult<string?>(null);
}

/// <summary>The brand runtime is the OpenXR runtime apps load.</summary>
sealed class RuntimeActiveCheck() : Check("runtime.active", true)
{
    protected override CheckResult Run(CheckContext ctx)
    {
        var rt = ctx.Runtime;
        if (rt.Viture is null) return Say(CheckStatus.Skip, "absent");
        if (rt.VitureIsActive) return Say(CheckStatus.Pass, "ok", rt.Viture.DisplayName);
        return Say(CheckStatus.Fail, "other", rt.Runtimes.FirstOrDefault(r => r.IsActive)?.DisplayName
                                              ?? rt.ActiveManifestPath ?? L.T("check.runtime.active.none"));
    }

    protected override async Task<string?> ApplyAsync(CheckContext ctx, CancellationToken ct)
    {
        if (ctx.Runtime.Viture is not { } v) return null;
        var (ok, message) = await RuntimeSwitcher.SetActiveAsync(v.ManifestPath, ct).ConfigureAwait(false);
        return ok ? null : message;
    }
}

/// <summary>The brand runtime's service answers.</summary>
sealed class RuntimeRunningCheck() : Check("runtime.running", true)
{
    protected override CheckResult Run(CheckContext ctx)
    {
        if (ctx.Runtime.Viture is null) return Say(CheckStatus.Skip, "absent");
        if (StandardChecks.RuntimeStatus() is not { } status) return Say(CheckStatus.Fail, "stopped");
        return Say(CheckStatus.Pass, "ok", status["version"]?.ToString() ?? ctx.Runtime.Viture.Version);
    }

    protected override async Task<string?> ApplyAsync(CheckContext ctx, CancellationToken ct)
    {
        if (ctx.Runtime.Viture is not { } v) return null;
        await RuntimeConnection.Instance.EnsureAsync(v.ManifestPath, TimeSpan.FromSeconds(20)).WaitAsync(ct).ConfigureAwait(false);
        return null;
    }
}

/// <summary>Hardware-accelerated GPU scheduling on an NVIDIA GPU makes XR frames late; off is better.</summary>
sealed class HagsCheck() : Check("gpu.hags", false)
{
    // Where the setting can't be read (not Windows), both probes say no: nothing to advise.
    protected override CheckResult Run(CheckContext ctx) =>
        HagsSwitch.IsSwitchedOff() ? Say(CheckStatus.Warn, "pending")
        : HagsSwitch.NvidiaGpuWithHagsOn() ? Say(CheckStatus.Warn, "on") : Say(CheckStatus.Pass, "ok");

    protected override async Task<string?> ApplyAsync(CheckContext ctx, CancellationToken ct)
    {
        if (HagsSwitch.IsSwitchedOff()) return L.T("check.gpu.hags.restart");
        var (ok, error) = await HagsSwitch.TurnOffAsync(ct).ConfigureAwait(false);
        return ok ? null : error;
    }
}

/// <summary>The benchmark program the diagnostic tests run is where the hub looks for it. Its place is set
/// in the settings' programs section.</summary>
sealed class BenchmarkCheck() : Check("benchmark", false), ISettingsFix
{
    public string? SettingsSection => "programs";

    protected override CheckResult Run(CheckContext ctx)
    {
        var loc = OfficialApps.Locate(OfficialApps.Benchmark, ctx.Settings);
        if (loc.Found) return Say(CheckStatus.Pass, "ok", loc.ExePath);
        return loc.OverrideMissing ? Say(CheckStatus.Fail, "overrideMissing", loc.OverridePath) : Say(CheckStatus.Warn, "absent");
    }

    protected override Task<string?> ApplyAsync(CheckContext ctx, CancellationToken ct) => Task.FromResult<string?>(null);
}
