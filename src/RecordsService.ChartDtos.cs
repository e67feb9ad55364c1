/*
 * Declares the records that carry findings and chart content out of RecordsService. A ChartDto
 * gathers SeriesDto lists, each holding PointDto values, plus MarkerDto and ReferenceDto lists and
 * axis settings, while FindingDto gains a positional deconstructor here.
 */
using System.Collections.Generic;
using Link.Core;

namespace Link.Backend.Services;

public sealed partial class RecordsService
{
    public sealed partial record FindingDto
    {
        /// <summary>
        /// Lets callers write var (code, severity, glyph, severityText, title, detail, hint, times)
        /// = finding; the eight out parameters are filled in this fixed order, so reordering them
        /// changes what each position receives.
        /// </summary>
        public void Deconstruct(
            out string Code,
            out string Severity,
            out string Glyph,
            out string SeverityText,
            out string Title,
            out string Detail,
            out string Hint,
            out IReadOnlyList<double> Times)
        {
            Code         = this.Code;
            Severity     = this.Severity;
            Glyph        = this.Glyph;
            SeverityText = this.SeverityText;
            Title        = this.Title;
            Detail       = this.Detail;
            Hint         = this.Hint;
            Times        = this.Times;
        }
    }

    /// <summary>
    /// Y is nullable, so a point can carry an X with no Y value.
    /// </summary>
    public sealed record PointDto(double X, double? Y);

    /// <summary>
    /// Unit defaults to an empty string when omitted.
    /// </summary>
    public sealed record SeriesDto(
        string            Name,
        int               Slot,
        IReadOnlyList<PointDto> Points,
        string            Unit = "");

    public sealed record MarkerDto(
        double X, string Label, bool IsProblem);

    public sealed record ReferenceDto(double Y, string Label);

    public sealed partial record ChartDto(
        string                Title,
        string                Subtitle,
        IReadOnlyList<SeriesDto> Series,
        IReadOnlyList<MarkerDto> Markers,
        IReadOnlyList<ReferenceDto> References,
        string                XAxis,
        string                Marks,
        string                YUnit,
        string                XUnit,
        double?               XMin,
        double?               XMax,
        string                EmptyText,
        double                Height,
        bool                  AlwaysShowLegend = false,
        bool                  Timeline = false,
        bool                  Panned = false,
        bool                  ViewportScaled = false);
}
