namespace Link.Core.Analysis;

/// <summary>One moment of a session as the Frame view shows it: the block nearest the chosen time, its
/// fields and late frames, how its figures compare with the block before and the stretch around it, what
/// happened nearby, and its raw lines. Times are seconds on the session's chart axis.</summary>
public sealed class MomentReport
{
    public double Seconds { get; init; }
    /// <summary>Local wall-clock time of the block.</summary>
    public string? Clock { get; init; }
    public int? BlockIndex { get; init; }
    public IReadOnlyList<MomentSection> Fields { get; init; } = Array.Empty<MomentSection>();
    public IReadOnlyList<LateFrame> LateFrames { get; init; } = Array.Empty<LateFrame>();
    public IReadOnlyList<MomentInsight> Insights { get; init; } = Array.Empty<MomentInsight>();
    public IReadOnlyList<MomentMetric> Metrics { get; init; } = Array.Empty<MomentMetric>();
    public IReadOnlyList<MomentEvent> Events { get; init; } = Array.Empty<MomentEvent>();
    public IReadOnlyList<string> RawLines { get; init; } = Array.Empty<string>();
    public double? PreviousSeconds { get; init; }
    public double? NextSeconds { get; init; }
}

/// <summary>The fields of one render-log section (App, Warp, M2P, ...).</summary>
public sealed record MomentSection(string Name, IReadOnlyList<BlockField> Fields);

public sealed record MomentInsight(FindingSeverity Severity, string Text);

/// <summary>One figure of the block, beside the block before it and the stretch's median.</summary>
public sealed record MomentMetric(string Label, double? Value, double? Previous, double? Typical, string? Unit, bool Notable);

/// <summary>An event near the moment; Offset is its place on the session's axis.</summary>
public sealed record MomentEvent(double Offset, string Message, bool IsProblem);
