using Link.Core.Analysis;

namespace Link.Core.Logs;

/// <summary>One render-log block of the runtime's service log: the mapped figures the charts and KPIs
/// use, every field for the moment view, its late frames and the raw lines it came from.</summary>
public sealed class RenderLogBlock
{
    /// <summary>The <c>begin</c> line's stamp, in UTC.</summary>
    public DateTime ArrivedUtc { get; init; }
    public long Seq { get; init; }
    public int FramesTotal { get; init; }

    public double? AppFps { get; init; }
    public int? AppLate { get; init; }
    public double? AppCostAvg { get; init; }
    public double? AppCpuAvg { get; init; }
    public int? DrawTop { get; init; }
    public int? OnTime { get; init; }
    public int? LateTop { get; init; }
    public int DropTotal { get; init; }
    public double? WarpCostAvg { get; init; }
    public double? M2pMidAvg { get; init; }
    public double? M2pTopAvg { get; init; }
    public double? M2pBottomAvg { get; init; }

    /// <summary>Mean of the motion-to-photon averages the block carries (mid, top, bottom).</summary>
    public double? M2pAvg
    {
        get
        {
            // Read on every chart build for every block, so plain arithmetic rather than a list.
            int n = (M2pMidAvg is null ? 0 : 1) + (M2pTopAvg is null ? 0 : 1) + (M2pBottomAvg is null ? 0 : 1);
            return n == 0 ? null : ((M2pMidAvg ?? 0) + (M2pTopAvg ?? 0) + (M2pBottomAvg ?? 0)) / n;
        }
    }

    public IReadOnlyList<BlockField> Fields { get; init; } = Array.Empty<BlockField>();
    public IReadOnlyList<LateFrame> LateFrames { get; init; } = Array.Empty<LateFrame>();
    public IReadOnlyList<string> RawLines { get; init; } = Array.Empty<string>();
}
