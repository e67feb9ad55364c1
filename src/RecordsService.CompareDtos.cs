using System.Runtime.Versioning;

namespace Link.Backend.Services
{
    /// <summary>
    /// The Records surface rewritten over Link.Core.Reports:
    /// the Local fleet, the device drill-down and the version comparison — files-only
    /// cross-device report analysis, all on-box, no account needed. DTOs mirror the
    /// Mac LinkCore Reports value types 1:1.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed partial class RecordsService
    {
        /// <summary>
        /// A common, copy-pasteable issue surfaced across a set of devices in the
        /// Local fleet — worst first, plain English.
        /// </summary>
        /// <param name="Code">Stable code: "elevated", "hz-off", …</param>
        /// <param name="Glyph">Row glyph: "!", or "i" for an Info finding.</param>
        /// <param name="Severity">The FindingSeverity name.</param>
        /// <param name="Name">The short plain-English name.</param>
        /// <param name="CountText">"3 of 4 devices" (or "4 devices").</param>
        /// <param name="BarFraction">0–1 of devices hit (never 0 — a shown issue has 1+).</param>
        /// <param name="Devices">Pre-joined device names for the expanded row; empty when none.</param>
        public sealed record FleetIssueDto(string Code, string Glyph, string Severity, string Name,
            string CountText, double BarFraction, string Devices);

        /// <summary>
        /// One device row of the Local fleet: its heading, summary line, verdict, averaged
        /// figures and issues.
        /// </summary>
        /// <param name="Name">Device / log name.</param>
        /// <param name="Sub">Summary line: model · CPU · GPU · session count.</param>
        /// <param name="Verdict">The AnalysisVerdict name ("Healthy", "Issues", "Failed", …).</param>
        /// <param name="VerdictText">The plain-English verdict line.</param>
        /// <param name="Baseline">Baseline app FPS as a display string; an em dash when unknown.</param>
        /// <param name="LatePct">LatePct as a display string, e.g. "15.1%".</param>
        /// <param name="DropsPerMinute">DropsPerMinute as a display string, e.g. "720".</param>
        /// <param name="IssuesText">The issues line, e.g. "Issues: …"; empty when none.</param>
        /// <param name="NewestDirectory">The directory of the device's newest session.</param>
        /// <param name="IssueCodes">Every issue code on this log, for callers that
        /// must relate it back to a whole-fleet scope — unlike Issues, not capped.</param>
        public sealed record FleetDeviceDto(string Name, string Sub, string Verdict, string VerdictText,
            string Baseline, string LatePct, string DropsPerMinute, string IssuesText, string NewestDirectory,
            IReadOnlyList<string> IssueCodes, string GpuVendor);

        public sealed partial record CompareCellDto
        {
            /// <summary>A numeric ladder cell: the invariant value text with its unit, no badge yet;
            /// CompareRowDto hands out the best and worst marks once the whole row is known.</summary>
            public CompareCellDto(string value, string unit) : this(unit == "" ? value : value + " " + unit, null, false) { }

            /// <summary>
            /// Lets a cell be taken apart positionally, as in var (text, badge, isBest) = cell,
            /// with the same three values the cell already exposes as properties.
            /// </summary>
            public void Deconstruct(out string Text, out string? Badge, out bool BadgeIsBest)
            {
                // Each out value is read straight from the property of the same name, so a
                // deconstructed cell always matches the cell it came from.
                Text = this.Text;
                // Badge may be null. A caller should treat null as "no badge" and not as an empty
                // label.
                Badge = this.Badge;
                // BadgeIsBest is passed through unchanged even when Badge is null, so it only
                // carries meaning alongside a badge.
                BadgeIsBest = this.BadgeIsBest;
            }
        }
        /// <summary>
        /// One grid row. Cells are read in the same order as ComparisonDto.Columns. When IsSection
        /// is true the row is a section heading; it defaults to false, so ordinary metric rows can
        /// leave it out.
        /// </summary>
        public sealed record CompareRowDto(string Metric, IReadOnlyList<CompareCellDto?>? Cells, bool IsSection = false)
        {
            /// <summary>The ladder's form: text values become plain cells; on a numeric row with a
            /// direction the best value gets bestBadge and the worst worstBadge (ties share a mark,
            /// a row whose values are all equal gets none, a null cell never wins or loses).</summary>
            public CompareRowDto(string metric, IReadOnlyList<object?>? cells, bool numeric, string? bestBadge, Better better,
                string? format = null, string? worstBadge = null, bool section = false)
                : this(metric, Ranked(cells, numeric, bestBadge, better, worstBadge), section) { }

            private static IReadOnlyList<CompareCellDto?>? Ranked(IReadOnlyList<object?>? cells, bool numeric, string? bestBadge, Better better, string? worstBadge)
            {
                if (cells is null) return null;
                var list = cells.Select(c => c switch { CompareCellDto d => d, string t => new CompareCellDto(t, null, false), _ => null }).ToList();
                if (!numeric || better == Better.None) return list;
                // The cell text starts with the invariant-formatted value (the unit follows a space).
                double? value(CompareCellDto? c) => c is not null && double.TryParse(c.Text.Split(' ')[0],
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
                var values = list.Select(value).ToList();
                var present = values.OfType<double>().ToList();
                if (present.Distinct().Count() < 2) return list;
                double best = better == Better.Higher ? present.Max() : present.Min();
                double worst = better == Better.Higher ? present.Min() : present.Max();
                return list.Select((c, i) => c is null || values[i] is not { } v ? c
                    : v == best ? c with { Badge = bestBadge, BadgeIsBest = true }
                    : v == worst ? c with { Badge = worstBadge, BadgeIsBest = false } : c).ToList();
            }
        }
        /// <summary>
        /// Slot is nullable, so a column is not required to map to a numbered slot. Null here is a
        /// valid value rather than zero.
        /// </summary>
        public sealed record CompareColumnDto(string Title, string Subtitle, int? Slot);
        /// <summary>
        /// Columns and each row's Cells are matched up by position, so the two lists must keep the
        /// same order. Charts uses the same ChartDto shape as FleetDto.Charts.
        /// </summary>
        public sealed record ComparisonDto(string Title, string Note, IReadOnlyList<CompareColumnDto> Columns,
            IReadOnlyList<CompareRowDto> Rows, IReadOnlyList<ChartDto> Charts);
    }
}
