namespace Link.Backend.Services;

public sealed partial class RecordsService
{
    public sealed partial record DetailDto
    {
        /// <summary>
        /// Every property is init-only, so a DetailDto cannot change after it is built. Producing a
        /// changed copy needs a with-expression.
        /// </summary>
        public string? FailureText { get => bby; init => bby = value; }
        public string NoteText { get => bbz; init => bbz = value; }
        public string FeedbackText { get => bca; init => bca = value; }
        public bool FeedbackHasYes { get => bcb; init => bcb = value; }
        public string MetaLine { get => bcc; init => bcc = value; }
        public AnalysisDto Analysis { get => bcd; init => bcd = value; }
        /// <summary>
        /// Collections are typed as IReadOnlyList, so callers of this shape can only read the
        /// items, not add or remove them.
        /// </summary>
        public IReadOnlyList<KpiDto> Kpis { get => bce; init => bce = value; }
        public IReadOnlyList<ChartDto> TimelineCharts { get => bcf; init => bcf = value; }
        public bool HasRenderLog { get => bcg; init => bcg = value; }
        public double EndSeconds { get => bch; init => bch = value; }
        public string NoRenderLogText { get => bci; init => bci = value; }
        public string BenchmarkHeader { get => bcj; init => bcj = value; }
        public IReadOnlyList<ChartDto> BenchmarkCharts { get => bck; init => bck = value; }
        public IReadOnlyList<EventRowDto> Events { get => bcl; init => bcl = value; }
        public string EventsTabHeader { get => bcm; init => bcm = value; }
        public IReadOnlyList<FactGroupDto> FactGroups { get => bcn; init => bcn = value; }
        public IReadOnlyList<FileDto> Files { get => bco; init => bco = value; }

        // The backing fields of the properties above; the constructor in RecordsService.DetailDtos.cs sets each one.
        private string? bby;
        private string bbz = "", bca = "", bcc = "", bci = "", bcj = "", bcm = "";
        private bool bcb, bcg;
        private double bch;
        private AnalysisDto bcd = null!;
        private IReadOnlyList<KpiDto> bce = [];
        private IReadOnlyList<ChartDto> bcf = [], bck = [];
        private IReadOnlyList<EventRowDto> bcl = [];
        private IReadOnlyList<FactGroupDto> bcn = [];
        private IReadOnlyList<FileDto> bco = [];
    }

    /// <summary>
    /// All figures arrive as preformatted strings, so number formatting happens before this record
    /// is built. Notable is the only typed flag.
    /// </summary>
    public sealed record MomentMetricDto(string Label, string Value, string Previous, string Typical, bool Notable);

    /// <summary>
    /// Each column is a string, so frames and timings are already rendered text.
    /// </summary>
    public sealed record LateFrameDto(string Frame, string Slot, string Cpu, string Bridge, string Gpu, string Done);

    public sealed record MomentEventDto(string Offset, string Message, bool IsProblem);

    /// <summary>One chip in a count group: label, raw text and the displayed value.</summary>
    public sealed partial record FieldChipDto(string Label, string Raw, string? Value);
}
