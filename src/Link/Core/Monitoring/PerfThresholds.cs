namespace Link.Core.Monitoring;

/// <summary>When the live monitor flags a stretch: app FPS below this share of the display refresh, warp
/// on-time below this percentage, motion-to-photon above this many ms, or at least this many dropped frames
/// in one second (0 turns the drop flag off). Kept in settings; defaults 90, 95, 30, 1.</summary>
public sealed record PerfThresholds(double FpsBelowPctOfRefresh, double OnTimeBelowPct, double M2pAboveMs, int DropsPerSecond);
