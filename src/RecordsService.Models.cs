/*
 * Holds the data records nested in RecordsService: the init-only DetailDto with its private
 * backing fields, and small positional records for moment metrics, late frames, moment events and
 * field chips. Each DetailDto property reads and writes its own field directly, so a value can
 * change only during object initialization. Unset text fields read as empty strings, unset lists
 * as empty lists, and Analysis as null. The positional records compare by value.
 */
namespace Link.Backend.Services;

public sealed partial class RecordsService
{
    public sealed partial record DetailDto
    {
        /// <summary>
        /// FailureText is the only nullable text member; every other string property falls back to
        /// an empty string when it is not initialized.
        /// </summary>
        public string? FailureText { get => _failureText; init => _failureText = value; }
        public string NoteText { get => _noteText; init => _noteText = value; }
        public string FeedbackText { get => _feedbackText; init => _feedbackText = value; }
        public bool FeedbackHasYes { get => _feedbackHasYes; init => _feedbackHasYes = value; }
        public string MetaLine { get => _metaLine; init => _metaLine = value; }
        /// <summary>
        /// Analysis has no non-null default: its field starts as null with the nullable warning
        /// suppressed, so it reads as null until an initializer sets it.
        /// </summary>
        public AnalysisDto Analysis { get => _analysis; init => _analysis = value; }
        public IReadOnlyList<KpiDto> Kpis { get => _kpis; init => _kpis = value; }
        public IReadOnlyList<ChartDto> TimelineCharts { get => _timelineCharts; init => _timelineCharts = value; }
        public bool HasRenderLog { get => _hasRenderLog; init => _hasRenderLog = value; }
        public double EndSeconds { get => _endSeconds; init => _endSeconds = value; }
        public string NoRenderLogText { get => _noRenderLogText; init => _noRenderLogText = value; }
        public string BenchmarkHeader { get => _benchmarkHeader; init => _benchmarkHeader = value; }
        public IReadOnlyList<ChartDto> BenchmarkCharts { get => _benchmarkCharts; init => _benchmarkCharts = value; }
        public IReadOnlyList<EventRowDto> Events { get => _events; init => _events = value; }
        public string EventsTabHeader { get => _eventsTabHeader; init => _eventsTabHeader = value; }
        public IReadOnlyList<FactGroupDto> FactGroups { get => _factGroups; init => _factGroups = value; }
        public IReadOnlyList<FileDto> Files { get => _files; init => _files = value; }

        // The backing fields of the properties above; the constructor in RecordsService.DetailDtos.cs sets each one.
        private string? _failureText;
        private string _noteText = "", _feedbackText = "", _metaLine = "", _noRenderLogText = "", _benchmarkHeader = "", _eventsTabHeader = "";
        private bool _feedbackHasYes, _hasRenderLog;
        private double _endSeconds;
        private AnalysisDto _analysis = null!;
        /// <summary>
        /// The collection expressions give empty lists, so an uninitialized list can be enumerated
        /// without a null check.
        /// </summary>
        private IReadOnlyList<KpiDto> _kpis = [];
        private IReadOnlyList<ChartDto> _timelineCharts = [], _benchmarkCharts = [];
        private IReadOnlyList<EventRowDto> _events = [];
        private IReadOnlyList<FactGroupDto> _factGroups = [];
        private IReadOnlyList<FileDto> _files = [];
    }

    /// <summary>
    /// Every measurement is carried as text, so any number formatting has to happen before the
    /// record is built.
    /// </summary>
    public sealed record MomentMetricDto(string Label, string Value, string Previous, string Typical, bool Notable);

    /// <summary>
    /// All six timing columns are strings, matching the text-only style of the other row records.
    /// </summary>
    public sealed record LateFrameDto(string Frame, string Slot, string Cpu, string Bridge, string Gpu, string Done);

    public sealed record MomentEventDto(string Offset, string Message, bool IsProblem);

    /// <summary>One chip in a count group: label, raw text and the displayed value.</summary>
    public sealed partial record FieldChipDto(string Label, string Raw, string? Value);
}
