/*
 * Reads the machine and environment facts that CommonProperties and the engine attach to events.
 * RefreshEnvironmentSoon builds an EnvSnapshot on a pool thread, with a cooldown and a
 * single-flight flag. ReadDevice runs once after startup and stages a device-info set only when it
 * differs from the last one saved. TakePendingSet hands that set to the engine and records its
 * signature. GpuVendor and ModelId turn raw adapter names and PIDs into coarse buckets.
 */
using System.Text.Json.Nodes;
using Link.Core.Analytics;
using Link.Core.Glasses;
using Link.Core.Logs;
using Link.Core.Updates;
using Link.Core.WebXr;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>Environment and device reads: the hardware snapshot
/// attached to events.</summary>
public sealed partial class AnalyticsService
{
    /// <summary>GPU vendor bucket of an adapter name, by name
    /// heuristics.</summary>
    public static string GpuVendor(string name)
    {
        // Checks run in order, so a name matching two vendors takes the first bucket; "rtx" alone
        // is enough for nvidia.
        var n = name.ToLowerInvariant();
        if (n.Contains("nvidia") || n.Contains("geforce") || n.Contains("rtx") || n.Contains("quadro"))
            return "nvidia";
        if (n.Contains("amd") || n.Contains("radeon")) return "amd";
        if (n.Contains("intel") || n.Contains("iris")) return "intel";
        if (n.Contains("qualcomm") || n.Contains("adreno")) return "qualcomm";
        return "other";
    }

    /// <summary>Short glasses model id from the PID table: the display
    /// name minus the vendor prefix, lowercased, other characters as
    /// underscores. Never the serial or the device path.</summary>
    public static string ModelId(int pid)
    {
        var m = GlassesCatalog.Lookup(pid);
        // An unknown PID becomes four lowercase hex digits, e.g. 0x1a2b gives "pid_1a2b".
        if (m is null) return $"pid_{pid:x4}";
        // Strips a fixed nine-character vendor prefix, matched case-insensitively.
        var s = m.BaseName.StartsWith("DORVIVIA ", StringComparison.OrdinalIgnoreCase)
            ? m.BaseName[9..] : m.BaseName;
        // Every non-alphanumeric character becomes '_', and the split and join then collapse runs
        // of them: "X-1 (Pro)" becomes "x_1__pro_" and then "x_1_pro".
        var clean = new string(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        return string.Join("_", clean.Split('_', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>The shell reports its browser engine version, kept to
    /// its first three parts.</summary>
    [JsonRpcMethod("analytics.shell")]
    public void Shell(string? engine = null)
    {
        // Only 1 to 63 characters are kept; "120.0.6099.71-beta" splits on '.' and '-' and keeps
        // "120.0.6099". A null or out-of-range value leaves the previous engine unchanged, but the
        // forced refresh still runs.
        if (engine is { Length: > 0 and < 64 })
            _webxrEngine = string.Join('.', engine.Split('.', '-').Take(3));
        RefreshEnvironmentSoon(force: true);
    }

    /// <summary>Reads the environment snapshot off the calling thread,
    /// at most once per 10 s unless forced.</summary>
    void RefreshEnvironmentSoon(bool force = false)
    {
        // The cooldown is 10,000 ms of TickCount64; force skips only the cooldown, not the
        // in-flight check that follows.
        if (!force && _envAt != long.MinValue && Environment.TickCount64 - _envAt < 10_000) return;
        if (Interlocked.Exchange(ref _envRefreshing, 1) == 1) return;
        Task.Run(() =>
        {
            try
            {
                var (gpu, integrated, adapters) = XrAdapter.Summary();
                // Counts adapters with a recognised vendor, de-duplicated case-insensitively, so
                // two identical cards count once and a software renderer named "other" counts
                // zero.
                var hardware = adapters.Where(a => GpuVendor(a) != "other")
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count();
                var env = new EnvSnapshot(RuntimeUpdates.InstalledVersion(),
                    UpdateConfig.Load()?.Channel, gpu, integrated, hardware);
                // Record value equality: the log line is written only when some field changed.
                if (env != _env)
                    HubLog.Write("analytics", $"environment: runtime {env.RuntimeVersion ?? "none"}, channel {env.UpdateChannel ?? "none"}, " +
                        $"glasses GPU {env.GlassesGpu ?? "unknown"}{(env.GlassesIntegrated == true ? " (integrated)" : "")}, " +
                        $"{env.HardwareGpus} GPU(s) of {adapters.Count} adapter(s), engine {_webxrEngine ?? "?"}");
                _env = env;
                // Set only on success, so after a failed read the cooldown stays open and the next
                // call retries.
                _envAt = Environment.TickCount64;
            }
            catch (Exception e) { HubLog.Write("analytics", "environment read failed: " + e.Message); }
            finally { Interlocked.Exchange(ref _envRefreshing, 0); }
        });
    }

    /// <summary>Reads the machine's device info; a set that differs
    /// from the last one sent waits for <see cref="TakePendingSet"/>.</summary>
    void ReadDevice()
    {
        try
        {
            var info = _state.Host.GetDeviceInfo();
            var glassesGpu = _env?.GlassesGpu
                ?? (_state.Health.IntegratedPort ?? _state.Health.NoDiscretePort)?.Item1;
            // Takes the driver of the adapter whose name matches the glasses GPU; failing that,
            // the single adapter's driver when there is exactly one; otherwise unknown.
            _gpuDriver = info.Gpus.FirstOrDefault(g => glassesGpu != null
                    && g.Name.Equals(glassesGpu, StringComparison.OrdinalIgnoreCase))?.DriverVersion
                ?? (info.Gpus.Count == 1 ? info.Gpus[0].DriverVersion : null);
            // Integer division truncates: 15.9 GiB reads as 15 and falls in the "16" bucket, 7
            // reads as "8" and 6 as "<8".
            var gb = info.TotalMemoryBytes / (1024L * 1024 * 1024);
            var set = new JsonObject
            {
                ["cpu_model"] = info.Cpu,
                ["ram_gb"] = gb >= 60 ? "64+" : gb >= 30 ? "32" : gb >= 15 ? "16" : gb >= 7 ? "8" : "<8",
                ["gpu_list"] = string.Join(" | ", info.Gpus.Select(g => g.Name).Where(n => GpuVendor(n) != "other")),
                ["windows_build"] = info.OsBuild,
            };
            // The serialized set is its own signature; an identical read leaves nothing pending.
            var sig = set.ToJsonString();
            HubLog.Write("analytics", "device: " + sig + ", glasses GPU driver " + (_gpuDriver ?? "unknown"));
            lock (_gate)
            {
                if (_saved.DeviceSig == sig) return;
                _pendingSet = set;
                _pendingSetSig = sig;
            }
        }
        catch (Exception e) { HubLog.Write("analytics", "device read failed: " + e.Message); }
    }

    /// <summary>
    /// Called by the engine through the PendingSet option; it returns a staged set once and
    /// persists its signature the moment it is taken.
    /// </summary>
    JsonObject? TakePendingSet()
    {
        lock (_gate)
        {
            var set = _pendingSet;
            if (set is null) return null;
            _pendingSet = null;
            _saved = _saved with { DeviceSig = _pendingSetSig };
            _saved.Save(StateFile);
            return set;
        }
    }

    /// <summary>
    /// Positional record, so it compares by value at the change check in RefreshEnvironmentSoon.
    /// </summary>
    sealed record EnvSnapshot(string? RuntimeVersion, string? UpdateChannel,
        string? GlassesGpu, bool? GlassesIntegrated, int HardwareGpus);
}
