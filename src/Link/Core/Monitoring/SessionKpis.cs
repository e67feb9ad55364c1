using Link.Core.Logs;

namespace Link.Core.Monitoring;

/// <summary>Session-wide figures over the render-log blocks, the same for the live tiles and a loaded
/// session's KPI row.</summary>
public sealed class SessionKpis
{
    /// <summary>Seconds the render log covered: block-to-block time, pauses over 2.5 s left out.</summary>
    public double RenderLogSeconds { get; init; }
    public double? AppFpsAvg { get; init; }
    /// <summary>The 5th percentile of the blocks' app FPS: the floor most of the session stayed above.</summary>
    public double? AppFpsLow5 { get; init; }
    public double? WarpOnTimePct { get; init; }
    public int? DropTotal { get; init; }
    public double? DropsPerMinute { get; init; }
    public int? AppLateTotal { get; init; }
    public double? AppLatePerMinute { get; init; }
    public double? M2pAvgMs { get; init; }
    public double? AppCostAvgMs { get; init; }
    /// <summary>Problem events the runtime logged; monitor notes and flags are not events of the run.</summary>
    public int ProblemEvents { get; init; }

    public static SessionKpis From(IReadOnlyList<RenderLogBlock> blocks, IReadOnlyList<SessionEvent> events)
    {
        double seconds = 0;
        for (int i = 1; i < blocks.Count; i++)
        {
            var dt = (blocks[i].ArrivedUtc - blocks[i - 1].ArrivedUtc).TotalSeconds;
            if (dt is > 0 and <= 2.5) seconds += dt;
        }
        if (blocks.Count > 0) seconds += 1; // the first block's own second

        static double? Mean(IEnumerable<double?> values)
        {
            var v = values.OfType<double>().ToList();
            return v.Count == 0 ? null : v.Average();
        }

        var fps = blocks.Select(b => b.AppFps).OfType<double>().OrderBy(v => v).ToList();
        var paired = blocks.Where(b => b.OnTime is not null && b.DrawTop is > 0).ToList();
        var lates = blocks.Select(b => b.AppLate).OfType<int>().ToList();
        int? drops = blocks.Count == 0 ? null : blocks.Sum(b => b.DropTotal);
        int? late = lates.Count == 0 ? null : lates.Sum();
        double? PerMinute(int? n) => n is { } x && seconds > 0 ? x * 60.0 / seconds : null;

        return new SessionKpis
        {
            RenderLogSeconds = Math.Round(seconds, 1),
            AppFpsAvg = fps.Count == 0 ? null : fps.Average(),
            AppFpsLow5 = fps.Count == 0 ? null : fps[(int)Math.Floor((fps.Count - 1) * 0.05)],
            WarpOnTimePct = paired.Count == 0 ? null
                : 100.0 * paired.Sum(b => b.OnTime!.Value) / paired.Sum(b => b.DrawTop!.Value),
            DropTotal = drops,
            DropsPerMinute = PerMinute(drops),
            AppLateTotal = late,
            AppLatePerMinute = PerMinute(late),
            M2pAvgMs = Mean(blocks.Select(b => b.M2pAvg)),
            AppCostAvgMs = Mean(blocks.Select(b => b.AppCostAvg)),
            ProblemEvents = events.Count(e => e.IsProblem && e.Kind is not ("monitor" or "flag")),
        };
    }
}
