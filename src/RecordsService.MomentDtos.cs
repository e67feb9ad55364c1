using Link.Backend.Rpc;

namespace Link.Backend.Services;

/// <summary>
/// Per-frame record timeline and whole-session diagnostic analysis.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class RecordsService
{

    /// <summary>One row of the Statistics tab: label, raw text and the Avg/Min/Max cells.</summary>
    public sealed record FieldStatDto(string Label, string Raw, string? Avg, string? Min, string? Max);

    /// <summary>One titled group with its count chips and its stat rows.</summary>
    public sealed record FieldSectionDto(
        string Title,
        IReadOnlyList<FieldChipDto> Counts,
        IReadOnlyList<FieldStatDto> Stats);

    /// <summary>One diagnostic finding: glyph, severity and text.</summary>
    public sealed record InsightDto(string Glyph, string Severity, string Text);
    /// <summary>
    /// One moment on the record timeline as the UI shows it: findings, metrics, late frames,
    /// events, raw text and field sections at Seconds. PreviousSeconds and NextSeconds are the
    /// neighbouring moments for navigation and are null when there is none in that direction.
    /// MomentMetricDto, LateFrameDto and MomentEventDto are declared elsewhere, and the header text
    /// for late frames is carried separately from the list.
    /// </summary>
    public sealed record MomentDto(
        double Seconds,
        string Title,
        string Subtitle,
        IReadOnlyList<InsightDto> Insights,
        IReadOnlyList<MomentMetricDto> Metrics,
        IReadOnlyList<LateFrameDto> LateFrames,
        string LateFramesHeader,
        IReadOnlyList<MomentEventDto> Events,
        string RawText,
        IReadOnlyList<FieldSectionDto> Fields,
        double? PreviousSeconds,
        double? NextSeconds);

    /// <summary>One cell of the comparative-diagnosis table: the value text plus an optional
    /// badge and whether that badge marks the best value.</summary>
    public sealed partial record CompareCellDto(string Text, string? Badge, bool BadgeIsBest);
}
