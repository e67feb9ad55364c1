using System.Runtime.Versioning;

namespace Link.Backend.Services
{
    /// <summary>
    /// The Records surface (H-R003) rewritten over Link.Core.Reports (W-05–W-08):
    /// the Local fleet, the device drill-down and the version comparison — files-only
    /// cross-device report analysis, all on-box, no account needed. DTOs mirror the
    /// Mac LinkCore Reports value types 1:1.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed partial class RecordsService
    {
        /// <summary>
        /// A common, copy-pasteable issue surfaced across a set of devices in the
        /// Local fleet — worst first, plain English (W-06).
        /// </summary>
        /// <param name="Code">Stable code: "elevated", "hz-off", …</param>
        /// <param name="Glyph">Row glyph: "!" or "~".</param>
        /// <param name="Severity">Tone: "warn" or "note".</param>
        /// <param name="Name">The short plain-English name.</param>
        /// <param name="CountText">"3 of 4 devices" (or "4 devices").</param>
        /// <param name="BarFraction">0–1 of devices hit (never 0 — a shown issue has 1+).</param>
        /// <param name="Devices">Pre-joined device names for the expanded row; empty when none.</param>
        public sealed record FleetIssueDto(string Code, string Glyph, string Severity, string Name,
            string CountText, double BarFraction, string Devices);

        /// <summary>
        /// One byte-for-byte "post this to R-007" row: device, capture log, issues,
        /// and the single copy-paste snippet for that device — bugs only (W-06).
        /// </summary>
        /// <param name="Name">Device / log name.</param>
        /// <param name="Sub">Count line: "12 captures · Apr 12".</param>
        /// <param name="Verdict">V3Verdict.Rawly ("pass","warn","fail","about").</param>
        /// <param name="VerdictText">The plain-English verdict line.</param>
        /// <param name="Baseline">Decoder baseline version; empty when unknown.</param>
        /// <param name="LatePct">LatePct as a display string, e.g. "15.1%".</param>
        /// <param name="DropsPerMinute">DropsPerMinute as a display string, e.g. "720".</param>
        /// <param name="IssuesText">Brackets form, e.g. "[elevated] [hz-off]".</param>
        /// <param name="NewestDirectory">The log's directory — set only when the log
        /// itself advertises a newer capture client offline (W-07 verdict (c)).</param>
        /// <param name="IssueCodes">Every issue code on this log, for callers that
        /// must relate it back to a whole-fleet scope — unlike Issues, not capped (W-06).</param>
        public sealed record FleetDeviceDto(string Name, string Sub, string Verdict, string VerdictText,
            string Baseline, string LatePct, string DropsPerMinute, string IssuesText, string NewestDirectory,
            IReadOnlyList<string> IssueCodes, string GpuVendor);

        /// <summary>The whole Local surface: non-capture notice, fleet facts, charts,
        /// common issues (fleet-wide scope), and the per-device rows.</summary>
        /// <param name="NewestLinkDirectory">Populated only when the fleet itself
        /// skipped a capture log that advertises a newer client offline (W-07
        /// verdict (b)) — distinct from FleetDeviceDto.NewestDirectory, which
        /// queues the other (stream-diverges) case for Analyse.</param>
        /// <param name="Region">Devices in REGION mode were scoped to one supplied
        /// region — Charts/Issues/Devices above describe the whole device, not that
        /// one region's slice (W-06); empty otherwise.</param>
        /// <param name="InfoText">An honest note shown when the Records tab cannot
        /// fill itself in, or is reporting on a region scope (W-06). Empty otherwise.</param>
        /// <param name="About">When the folder is itself a .linkpack (opened via a
        /// deep link): the pack's identity/integrity facts. Null in an ordinary
        /// fleet — the Records tab renders nothing about it then (W-07).</param>
        public sealed partial record FleetDto(string Notice, bool Athome, bool CaptureExplorer, int Found,
            string CountText, string Scan, string SelfTestLine,
            IReadOnlyList<ChartDto> Charts, IReadOnlyList<FleetIssueDto> Issues, IReadOnlyList<FleetDeviceDto> Devices,
            string NewestLinkDirectory, string Region, string InfoText, PackMetaDto? About);

        public sealed partial record CompareCellDto
        {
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
        public sealed record CompareRowDto(string Metric, IReadOnlyList<CompareCellDto> Cells, bool IsSection = false);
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
