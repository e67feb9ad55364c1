using System.Globalization;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Link.Core.Reports;

namespace Link.Core.Analysis;

/// <summary>Inspects one moment of a session: which render-log block it falls on, and what that block and
/// its surroundings say. The same step for a live capture and a saved session.</summary>
public static class MomentInspector
{
    /// <summary>How far either side of the moment events are listed.</summary>
    const double EventReach = 30;

    /// <summary>A moment of a loaded session, on the axis its charts use.</summary>
    public static MomentReport Inspect(SessionReport report, double seconds) =>
        Inspect(report.Blocks, report.Events, report.StartedUtc ?? report.OriginUtc, report.OriginUtc,
            report.PlanKind ?? "", seconds);

    /// <param name="blocks">Blocks sorted by arrival (a slice around the moment is enough).</param>
    /// <param name="startedUtc">When the session started: blocks and events before it are not part of it.</param>
    /// <param name="originUtc">The zero of the session's time axis, which <paramref name="seconds"/> and
    /// every time in the report are measured from.</param>
    /// <param name="kind">The plan kind; a benchmark-only run has no render-log figures to judge by.</param>
    public static MomentReport Inspect(IReadOnlyList<RenderLogBlock> blocks, IReadOnlyList<SessionEvent> events,
        DateTime startedUtc, DateTime originUtc, string kind, double seconds)
    {
        double At(DateTime utc) => (utc - originUtc).TotalSeconds;
        double AtMs(long ms) => At(DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime);
        var inSession = blocks.Where(b => b.ArrivedUtc >= startedUtc).ToList();

        // The block nearest the moment; ties go to the earlier one.
        int index = -1;
        for (int i = 0; i < inSession.Count; i++)
            if (index < 0 || Math.Abs(At(inSession[i].ArrivedUtc) - seconds) < Math.Abs(At(inSession[index].ArrivedUtc) - seconds))
                index = i;
        var block = index >= 0 ? inSession[index] : null;
        double at = block is null ? seconds : At(block.ArrivedUtc);

        var nearby = events
            .Where(e => e.Kind != "monitor" && Math.Abs(AtMs(e.EpochMs) - at) <= EventReach)
            .Select(e => new MomentEvent(AtMs(e.EpochMs), e.Message, e.IsProblem))
            .ToList();
        if (block is null)
            return new MomentReport { Seconds = seconds, Events = nearby };

        var previous = index > 0 ? inSession[index - 1] : null;
        var metrics = Metrics(block, previous, inSession);
        return new MomentReport
        {
            Seconds = at,
            Clock = block.ArrivedUtc.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture),
            BlockIndex = block.Seq > 0 ? (int)block.Seq : index + 1,
            Fields = block.Fields.GroupBy(f => f.Section).Select(g => new MomentSection(g.Key, g.ToList())).ToList(),
            LateFrames = block.LateFrames,
            Insights = Insights(block, metrics, nearby, at, kind),
            Metrics = metrics,
            Events = nearby,
            RawLines = block.RawLines,
            PreviousSeconds = previous is null ? null : At(previous.ArrivedUtc),
            NextSeconds = index + 1 < inSession.Count ? At(inSession[index + 1].ArrivedUtc) : null,
        };
    }

    static double? OnTimePct(RenderLogBlock b) => b.OnTime is { } o && b.DrawTop is > 0 and var d ? 100.0 * o / d : null;

    static List<MomentMetric> Metrics(RenderLogBlock block, RenderLogBlock? previous, List<RenderLogBlock> stretch)
    {
        var list = new List<MomentMetric>();
        // Notable: worse than the stretch's median by the given margin, in the direction that hurts.
        void Add(string key, Func<RenderLogBlock, double?> pick, string unit, double margin, bool higherIsWorse)
        {
            var value = pick(block);
            var all = stretch.Select(pick).OfType<double>().OrderBy(v => v).ToList();
            double? typical = all.Count == 0 ? null : all[all.Count / 2];
            bool notable = value is { } v && typical is { } t
                && (higherIsWorse ? v - t > Math.Max(margin, t * 0.1) : t - v > Math.Max(margin, t * 0.1));
            if (value is not null || typical is not null)
                list.Add(new MomentMetric(L.T(key), value, previous is null ? null : pick(previous), typical, unit, notable));
        }
        Add("reports.metric.appFps", b => b.AppFps, "fps", 2, false);
        Add("reports.metric.warpOnTime", OnTimePct, "%", 2, false);
        Add("reports.metric.m2p", b => b.M2pAvg, "ms", 2, true);
        Add("perf.tile.appCost", b => b.AppCostAvg, "ms", 1, true);
        Add("reports.metric.drops", b => b.DropTotal, "", 0.5, true);
        Add("reports.metric.warpLate", b => b.LateTop, "", 0.5, true);
        Add("reports.metric.appLate", b => b.AppLate, "", 0.5, true);
        return list;
    }

    static List<MomentInsight> Insights(RenderLogBlock block, List<MomentMetric> metrics, List<MomentEvent> nearby,
        double at, string kind)
    {
        var list = new List<MomentInsight>();
        foreach (var e in nearby.Where(e => e.IsProblem && Math.Abs(e.Offset - at) <= 2))
            list.Add(new(FindingSeverity.Critical, L.F("moment.insight.problemNear", e.Message)));
        if (block.DropTotal > 0)
            list.Add(new(FindingSeverity.Warning, L.F("moment.insight.drops", block.DropTotal)));
        if (block.LateFrames.Count > 0)
        {
            // The stage that finished latest on average is where the late frames lost their time.
            var stages = new (string Name, double? Ms)[]
            {
                ("cpu", block.LateFrames.Select(f => f.Cpu).Average()),
                ("bridge", block.LateFrames.Select(f => f.Bridge).Average()),
                ("gpu", block.LateFrames.Select(f => f.Gpu).Average()),
            };
            var slowest = stages.Where(s => s.Ms is not null).OrderByDescending(s => s.Ms).FirstOrDefault();
            list.Add(new(FindingSeverity.Warning, slowest.Name is null
                ? L.F("moment.insight.late", block.LateFrames.Count)
                : L.F("moment.insight.lateStage", block.LateFrames.Count, L.T("moment.stage." + slowest.Name))));
        }
        if (kind != "benchmark-only")
            foreach (var m in metrics.Where(m => m.Notable && m.Unit is "fps" or "%" or "ms"))
                list.Add(new(FindingSeverity.Info, L.F("moment.insight.notable", m.Label,
                    m.Value!.Value.ToString("0.#", CultureInfo.InvariantCulture), m.Typical!.Value.ToString("0.#", CultureInfo.InvariantCulture))));
        return list;
    }
}
