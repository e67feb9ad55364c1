/*
 * Declares the record shapes that carry one record's detail view to the UI. Event rows, fact
 * groups and file entries sit as lists inside a single DetailDto that is filled by one constructor
 * call.
 */
using System.Text.Json;
using StreamJsonRpc;

namespace Link.Backend.Services;

public sealed partial class RecordsService
{
    // ---------------------------------------------------------------
    // The shapes that are sent (records). The UI side uses them as they are.
    // ---------------------------------------------------------------

    public sealed record KpiDto(string Label, string Value, string Unit, string Note, bool IsProblem = false, string Tip = "");

    /// <summary>
    /// Seconds is the one numeric field here. Offset and Clock arrive already formatted as text.
    /// </summary>
    public sealed record EventRowDto(string Offset, string Clock, string Message, bool IsProblem, double Seconds);

    /// <summary>
    /// Rows is an ordered list of pairs rather than a dictionary, so row order is kept and the same
    /// key may appear more than once.
    /// </summary>
    public sealed record FactGroupDto(string Title, IReadOnlyList<KeyValuePair<string, string>> Rows);

    public sealed record FileDto(string Name, string FullPath, string SizeText, bool CanOpen);

    public sealed partial record DetailDto
    {
        /// <summary>
        /// None of the 24 parameters has a default, so every caller must supply each one. Values
        /// are stored exactly as passed, with no null or range checks.
        /// </summary>
        public DetailDto(
            string Directory, string? ZipPath, bool Imported,
            string Title, string Outcome, string OutcomeText, string PlanText,
            string? FailureText, string NoteText, string FeedbackText, bool FeedbackHasYes,
            string MetaLine, AnalysisDto Analysis,
            IReadOnlyList<KpiDto> Kpis, IReadOnlyList<ChartDto> TimelineCharts,
            bool HasRenderLog, double EndSeconds, string NoRenderLogText,
            string BenchmarkHeader, IReadOnlyList<ChartDto> BenchmarkCharts,
            IReadOnlyList<EventRowDto> Events, string EventsTabHeader,
            IReadOnlyList<FactGroupDto> FactGroups, IReadOnlyList<FileDto> Files)
        {
            // Each parameter shares its property's name, so the this. prefix is required. Without
            // it the parameter would be assigned to itself and the property would stay unset.
            this.Directory = Directory;
            this.ZipPath = ZipPath;
            this.Imported = Imported;
            this.Title = Title;
            this.Outcome = Outcome;
            this.OutcomeText = OutcomeText;
            this.PlanText = PlanText;
            this.FailureText = FailureText;
            this.NoteText = NoteText;
            this.FeedbackText = FeedbackText;
            this.FeedbackHasYes = FeedbackHasYes;
            this.MetaLine = MetaLine;
            this.Analysis = Analysis;
            this.Kpis = Kpis;
            this.TimelineCharts = TimelineCharts;
            this.HasRenderLog = HasRenderLog;
            this.EndSeconds = EndSeconds;
            this.NoRenderLogText = NoRenderLogText;
            this.BenchmarkHeader = BenchmarkHeader;
            this.BenchmarkCharts = BenchmarkCharts;
            this.Events = Events;
            this.EventsTabHeader = EventsTabHeader;
            this.FactGroups = FactGroups;
            this.Files = Files;
        }

        /// <summary>
        /// Init-only properties can be set only in this constructor, an object initializer or a
        /// with expression, never after construction.
        /// </summary>
        public string Directory { get; init; }

        /// <summary>
        /// ZipPath may be null.
        /// </summary>
        public string? ZipPath { get; init; }

        public bool Imported { get; init; }

        public string Title { get; init; }

        public string Outcome { get; init; }

        public string OutcomeText { get; init; }

        public string PlanText { get; init; }
    }
}
