namespace Link.Core.Analysis;

/// <summary>Steady-state warp figures of a session (the warm-up left out), the ones comparable across
/// machines: late warps as a percentage of drawn ones, and drops per minute.</summary>
public sealed record BenchmarkQuality(double? WarpLatePct, double? WarpDropsPerMinute);
