/*
 * Builds the JSON property set attached to every tracked event. BaseProperties makes the fixed
 * app, OS and settings fields from its arguments alone, so ReportUninstall can use it without a
 * live service. CommonProperties adds to that set the environment snapshot, the engine string from
 * Shell and the glasses and GPU state from the health monitor. The fields declared here are
 * written by RefreshEnvironmentSoon, Shell, ReadDevice and Browse, and read when events are built.
 */
using System.Text.Json.Nodes;
using Link.Core;
using Link.Core.Analytics;
using Link.Core.Glasses;
using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Updates;

namespace Link.Backend.Services;

/// <summary>The properties attached to every event.</summary>
public sealed partial class AnalyticsService
{
    /// <summary>Last site key the browse heartbeat reported, null when
    /// not observed yet.</summary>
    private string? _browseSite;
    /// <summary>Last tab count the browse heartbeat reported.</summary>
    private int? _browseTabs;
    /// <summary>Env snapshot refreshes on a short cooldown.</summary>
    long _envAt = long.MinValue;
    /// <summary>
    /// Replaced whole by the background task in RefreshEnvironmentSoon and read without the lock by
    /// CommonProperties and ReadDevice; the record's properties are init-only, so readers never see
    /// one half-updated.
    /// </summary>
    volatile EnvSnapshot? _env;
    /// <summary>
    /// 0 or 1, flipped with Interlocked.Exchange so at most one environment read task runs at a
    /// time.
    /// </summary>
    int _envRefreshing;
    /// <summary>Driver of the glasses' own GPU, from the device read.
    /// null = unknown.</summary>
    string? _gpuDriver;
    /// <summary>The browser engine version reported over
    /// analytics.shell.</summary>
    string? _webxrEngine;
    /// <summary>The device-info set, consumed once by TakePendingSet.</summary>
    JsonObject? _pendingSet;
    /// <summary>
    /// JSON text of _pendingSet; TakePendingSet stores it as the saved DeviceSig, and ReadDevice
    /// compares new reads against that. Both fields are guarded by _gate.
    /// </summary>
    string? _pendingSetSig;

    /// <summary>
    /// A null runtime version or update channel leaves that key out of the set.
    /// </summary>
    static JsonObject BaseProperties(LinkSettings settings, string? runtimeVersion, string? updateChannel)
    {
        var p = new JsonObject
        {
            ["project_os"] = "Liquid-Windows",
            ["app_version"] = AppVersion.Current,
            ["build_kind"] = AnalyticsMode.BuildKind(LinkPaths.IsDeveloperBuild),
            ["is_internal"] = AnalyticsMode.Internal,
            ["os_version"] = Environment.OSVersion.Version.ToString(3),
            ["ui_language"] = L.Language,
            ["os_language"] = RegionResolver.SystemUiLanguage(),
            ["telemetry_level"] = "all",
            ["experimental_features"] = settings.ExperimentalFeatures,
            ["schema_version"] = EventCatalog.Embedded.SchemaVersion,
            ["sample_rate"] = 1,
            ["$lib"] = "liquid-hub",
            ["$lib_version"] = AppVersion.Current,
        };
        if (runtimeVersion != null) p["runtime_version"] = runtimeVersion;
        if (updateChannel != null) p["update_channel"] = updateChannel;
        return p;
    }

    JsonObject CommonProperties()
    {
        // Null until the first environment read succeeds; runtime_version, update_channel and
        // is_hybrid_gpu are then left out.
        var env = _env;
        // With a snapshot but no configured channel, update_channel is sent as "none" rather than
        // omitted.
        var p = BaseProperties(_state.Settings, env?.RuntimeVersion,
            env is null ? null : ChannelOrNone(env.UpdateChannel));
        // For example, 2 counted GPUs gives true, 1 gives false, and 0 leaves the key out.
        if (env is not null && env.HardwareGpus > 0) p["is_hybrid_gpu"] = env.HardwareGpus >= 2;
        if (_webxrEngine is { } engine) p["webxr_engine"] = engine;
        var health = _state.Health;
        var glasses = health.Glasses;
        if (glasses is not null)
        {
            // Prefers the GPU name the health monitor pairs with an integrated or no-discrete
            // port, then the snapshot's glasses GPU; the driver is only added together with a
            // model.
            var gpu = (health.IntegratedPort ?? health.NoDiscretePort)?.Item1 ?? _env?.GlassesGpu;
            if (gpu != null)
            {
                p["gpu_model"] = gpu;
                p["gpu_vendor"] = GpuVendor(gpu);
                if (_gpuDriver != null) p["gpu_driver"] = _gpuDriver;
            }
            // Set whenever glasses are present, falling back to "unknown" as GpuPort decides.
            p["gpu_port"] = GpuPort(health, env);
            var probe = health.DirectModeProbe;
            if (probe != null)
            {
                // Only the exact probe value "supported" maps to "on"; any other value is sent as
                // "unsupported", with the raw probe text as the reason.
                p["direct_mode"] = probe == "supported" ? "on" : "unsupported";
                if (probe != "supported") p["direct_mode_reason"] = probe;
            }
            // Omitted when the shared firmware log has no version for this PID.
            if (RuntimeFirmwareLog.Shared.Latest(glasses.Pid)?.Version is { } fw)
                p["glasses_fw"] = fw;
        }
        if (glasses is null)
        {
            p["glasses_model"] = "none";
            p["glasses_tracking"] = "none";
        }
        else
        {
            p["glasses_model"] = ModelId(glasses.Pid);
            // A PID missing from the catalog, or a tracking kind not listed here, gives "unknown".
            p["glasses_tracking"] = GlassesCatalog.Lookup(glasses.Pid)?.Tracking switch
            {
                GlassesTracking.SixDofHands => "6dof_hands",
                GlassesTracking.ThreeDofGlasses => "3dof_glasses",
                GlassesTracking.ThreeDof => "3dof",
                _ => "unknown",
            };
        }
        return p;
    }
}
