namespace Link.Core.Analysis;

/// <summary>One <c>Section | Group | Key</c> figure of a render-log block, as the moment view lists it:
/// a single value (a count, a rate) or an avg/min/max triple in milliseconds.</summary>
public sealed record BlockField(string Section, string Group, string Key, bool IsSingle,
    double? Value, double? Avg, double? Min, double? Max)
{
    /// <summary>The stat triples are timings; single values carry their unit in their name (fps, frames).</summary>
    public string Unit => IsSingle ? "" : "ms";
}

/// <summary>One late frame a render-log block lists: its number, the slot it missed by, and when each
/// stage finished (ms into the frame).</summary>
public sealed record LateFrame(long Frame, int? Slot, double? Cpu, double? Bridge, double? Gpu, double? Done);
