using System.Text.Json;

namespace Link.Core.Benchmark;

/// <summary>What the benchmark program writes when it ends: one sweep over its workloads, each raised rung
/// by rung until the app can no longer keep up. A session keeps it as <c>benchmark-&lt;n&gt;.json</c> (camelCase),
/// newest last; Records charts it.</summary>
public sealed record BenchmarkEnvelope
{
    public int? SchemaVersion { get; init; }
    public string? DeviceModel { get; init; }
    public string? GraphicsApi { get; init; }
    /// <summary>The glasses panel's refresh rate the sweep ran against.</summary>
    public double? RefreshHz { get; init; }
    /// <summary>Frame budget, 1000 / RefreshHz.</summary>
    public double? BudgetMs { get; init; }
    /// <summary>The MinFps of the validator's last blocks, before any load was added.</summary>
    public double? BaselineAppFps { get; init; }
    public IReadOnlyList<BenchmarkWorkload> Workloads { get; init; } = [];

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Null for a missing or unreadable file, so one bad envelope never hides a session.</summary>
    public static BenchmarkEnvelope? TryLoad(string path)
    {
        try { return JsonSerializer.Deserialize<BenchmarkEnvelope>(File.ReadAllText(path), Json); }
        catch (Exception) { return null; }
    }
}

public sealed record BenchmarkWorkload
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>What the load counts (objects, draw calls, ...).</summary>
    public string Unit { get; init; } = "";
    /// <summary>"auto" for a full sweep, "auto-partial" when it was cut short.</summary>
    public string? Phase { get; init; }
    public IReadOnlyList<BenchmarkRung> Rungs { get; init; } = [];
    public bool HasKnee { get; init; }
    /// <summary>The last load the app held its frame rate at.</summary>
    public double KneeLoad { get; init; }
    /// <summary>The load the frame rate fell apart at; 0 or less when it never did.</summary>
    public double CollapseLoad { get; init; }
    public string? BottleneckAtKnee { get; init; }
    public BenchmarkKpi? Kpi { get; init; }
    public BenchmarkKnee? Knee { get; init; }
}

public sealed record BenchmarkRung
{
    public double Load { get; init; }
    public double? AppFps { get; init; }
    /// <summary>Whether the runtime's own counters were read for this rung.</summary>
    public bool RuntimeAvailable { get; init; }
    public double? RuntimeFps { get; init; }
}

/// <summary>Which figure the knee was judged on ("fps", or "switch" for the compositor's pairing).</summary>
public sealed record BenchmarkKpi(string Key);

public sealed record BenchmarkKnee(double? Load, BenchmarkKneePoint? Switch);

public sealed record BenchmarkKneePoint(double? Load);

/// <summary>What the benchmark program reports while it runs, rewritten into its status file.</summary>
public sealed record BenchmarkStatus
{
    /// <summary>The workload being swept; "-" between workloads.</summary>
    public string? Workload { get; init; }
    public int WorkloadIndex { get; init; }
    public int WorkloadCount { get; init; }
    public double? Load { get; init; }
    public string? Unit { get; init; }
    public double? AppFps { get; init; }

    /// <summary>Null while the program has not written one yet, or is halfway through writing it.</summary>
    public static BenchmarkStatus? TryLoad(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<BenchmarkStatus>(File.ReadAllText(path), BenchmarkEnvelope.Json) : null; }
        catch (Exception) { return null; }
    }
}
