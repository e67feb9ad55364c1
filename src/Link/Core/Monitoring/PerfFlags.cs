using System.Globalization;
using Link.Core.Localization;
using Link.Core.Logs;

namespace Link.Core.Monitoring;

public enum PerfFlagKind { FpsLow, LowOnTime, M2pHigh, MissedPairings }

/// <summary>One flagged stretch: what, from when (seconds since the capture started), and a sentence.</summary>
public sealed record PerfFlag(PerfFlagKind Kind, double StartSeconds, string Text);

/// <summary>Classifies a whole session against the thresholds. Runs on every chart build, so one pass.</summary>
public static class PerfFlags
{
    /// <summary>Blocks further apart than this end a stretch, as they break the chart's line.</summary>
    const double GapSeconds = 2.5;

    public static IReadOnlyList<PerfFlag> Find(IReadOnlyList<RenderLogBlock> blocks, DateTime startedUtc,
        PerfThresholds thresholds, double? displayHz)
    {
        // Drops are judged per second of the capture: the blocks of one second share that second's sum.
        var dropsPerSecond = new Dictionary<long, int>();
        foreach (var b in blocks)
        {
            var sec = (long)Math.Floor((b.ArrivedUtc - startedUtc).TotalSeconds);
            dropsPerSecond[sec] = dropsPerSecond.GetValueOrDefault(sec) + b.DropTotal;
        }
        double? fpsFloor = displayHz is > 0 ? displayHz * thresholds.FpsBelowPctOfRefresh / 100 : null;

        var flags = new List<PerfFlag>();
        var runs = new Run?[4];
        foreach (var b in blocks)
        {
            double at = (b.ArrivedUtc - startedUtc).TotalSeconds;
            double? onTime = b.OnTime is { } o && b.DrawTop is > 0 and var d ? 100.0 * o / d : null;
            int drops = dropsPerSecond[(long)Math.Floor(at)];
            Step(PerfFlagKind.FpsLow, b.AppFps is { } f && f < fpsFloor ? f : null, at, low: true);
            Step(PerfFlagKind.LowOnTime, onTime < thresholds.OnTimeBelowPct ? onTime : null, at, low: true);
            Step(PerfFlagKind.M2pHigh, b.M2pAvg > thresholds.M2pAboveMs ? b.M2pAvg : null, at, low: false);
            Step(PerfFlagKind.MissedPairings,
                thresholds.DropsPerSecond > 0 && drops >= thresholds.DropsPerSecond ? drops : null, at, low: false);
        }
        for (int k = 0; k < runs.Length; k++)
            if (runs[k] is { } open) flags.Add(Close((PerfFlagKind)k, open));
        flags.Sort((a, b) => a.StartSeconds.CompareTo(b.StartSeconds));
        return flags;

        // A bad value extends the open stretch of its kind (or opens one); a good block or a pause closes it.
        void Step(PerfFlagKind kind, double? bad, double at, bool low)
        {
            ref var run = ref runs[(int)kind];
            if (run is { } r && (bad is null || at - r.Last > GapSeconds))
            {
                flags.Add(Close(kind, r));
                run = null;
            }
            if (bad is not { } v) return;
            run = run is { } open
                ? open with { Last = at, Worst = low ? Math.Min(open.Worst, v) : Math.Max(open.Worst, v) }
                : new Run(at, at, v);
        }

        PerfFlag Close(PerfFlagKind kind, Run r)
        {
            string N(double v, string f = "0") => v.ToString(f, CultureInfo.InvariantCulture);
            var length = N(Math.Max(1, r.Last - r.First + 1));
            var text = kind switch
            {
                PerfFlagKind.FpsLow => L.F("perf.flag.fpsLow", N(r.Worst), N(fpsFloor ?? 0), length),
                PerfFlagKind.LowOnTime => L.F("perf.flag.lowOnTime", N(r.Worst, "0.#"), N(thresholds.OnTimeBelowPct), length),
                PerfFlagKind.M2pHigh => L.F("perf.flag.m2pHigh", N(r.Worst, "0.0"), N(thresholds.M2pAboveMs), length),
                _ => L.F("perf.flag.drops", N(r.Worst), thresholds.DropsPerSecond, length),
            };
            return new PerfFlag(kind, r.First, text);
        }
    }

    readonly record struct Run(double First, double Last, double Worst);
}
