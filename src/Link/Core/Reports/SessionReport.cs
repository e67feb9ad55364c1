/*
 * Loads one session folder into a SessionReport whose properties are all set once, in Load's
 * object initializer. Load reads session.json through the JsonRead extension methods, parses
 * render.log into blocks and log events, and prefers events.jsonl for events. It also reads
 * checks.json and facts.json, orders the benchmark envelopes and lists every file. A member that
 * is missing or has another type reads as null and takes a fallback, so older or partial folders
 * still load. Every time offset is measured from OriginUtc through SecondsOf, and EndSeconds is
 * the latest known moment on that same scale.
 */
using System.Globalization;
using System.Text.Json;
using Link.Core.Benchmark;
using Link.Core.Logs;
using Link.Core.Monitoring;

namespace Link.Core.Reports;

/// <summary>The user's answers after a run; null means no answer (the glasses weren't worn).</summary>
public sealed record SessionFeedback(bool? Latency, bool? FrameDrops, bool? Jitter);

/// <summary>One file of a session folder, path relative to the folder.</summary>
public sealed record SessionFile(string RelativePath, string FullPath, long Bytes);

/// <summary>One session folder read whole: session.json, render.log (parsed into blocks), events.jsonl,
/// checks.json, facts.json, the benchmark envelopes and the file list. A class, not a record: callers key
/// dictionaries by the loaded instance.</summary>
public sealed class SessionReport
{
    public string Directory { get; private init; } = "";
    public string Id { get; private init; } = "";
    public string? ZipPath { get; private init; }
    public bool Imported { get; private init; }
    public DateTime? StartedUtc { get; private init; }
    public DateTime? EndedUtc { get; private init; }
    public DateTime? StartedLocal => StartedUtc?.ToLocalTime();
    /// <summary>
    /// Null when either end is missing or when the end lies before the start; an end five seconds
    /// before the start gives negative ticks and so null.
    /// </summary>
    public TimeSpan? Duration => EndedUtc - StartedUtc is { Ticks: >= 0 } d ? d : null;
    /// <summary>Time zero of every offset: the start, else the first block or event.</summary>
    public DateTime OriginUtc { get; private init; }
    /// <summary>
    /// Seconds from OriginUtc to the latest of endedUtc, the last block's arrival and the newest
    /// event, clamped to 0. It is 0 when none of the three exist.
    /// </summary>
    public double EndSeconds { get; private init; }

    public string Outcome { get; private init; } = "";
    public string? FailureMessage { get; private init; }
    public string? Note { get; private init; }
    public SessionFeedback? Feedback { get; private init; }
    /// <summary>
    /// The problemCount written in session.json when present, else the number of events flagged as
    /// problems.
    /// </summary>
    public int ProblemCount { get; private init; }

    public string PlanName { get; private init; } = "";
    public string? PlanKind { get; private init; }
    public string? PlanProgramName { get; private init; }
    public string? PlanSwitchMode { get; private init; }
    public int? PlanSwitchIntervalSeconds { get; private init; }
    public int? PlanSwitches { get; private init; }
    public int? PlanMixedLevel { get; private init; }
    public int? PlanDurationMinutes { get; private init; }
    public bool PlanRestartApp { get; private init; }
    public bool PlanRestartRuntime { get; private init; }

    public string? GlassesModel { get; private init; }
    public string? GlassesDisplayMode { get; private init; }
    public int? GlassesDisplayHz { get; private init; }
    public string? GlassesFirmware { get; private init; }
    public string? RuntimeVersion { get; private init; }
    public string? DeviceFamily { get; private init; }
    public string? DeviceModel { get; private init; }
    public string? Cpu { get; private init; }
    public string? Gpu { get; private init; }
    public string? Os { get; private init; }

    public IReadOnlyList<string> RenderLogLines { get; private init; } = [];
    public IReadOnlyList<RenderLogBlock> Blocks { get; private init; } = [];
    public bool HasRenderLog => Blocks.Count > 0;
    /// <summary>
    /// Load sets this from SessionKpis.From; the null! default is only ever seen on an instance not
    /// built by Load.
    /// </summary>
    public SessionKpis Kpis { get; private init; } = null!;
    public IReadOnlyList<SessionEvent> Events { get; private init; } = [];
    public int SessionStarts { get; private init; }
    public IReadOnlyList<string> SessionFailures { get; private init; } = [];
    /// <summary>Newest last.</summary>
    public IReadOnlyList<BenchmarkEnvelope> Benchmarks { get; private init; } = [];
    /// <summary>checks.json: check id → status (as written, e.g. "fail").</summary>
    public IReadOnlyDictionary<string, string> CheckStatuses { get; private init; } = new Dictionary<string, string>();
    public IReadOnlyList<KeyValuePair<string, string>> CheckFacts { get; private init; } = [];
    public IReadOnlyList<KeyValuePair<string, string>> DeviceFacts { get; private init; } = [];
    public IReadOnlyList<KeyValuePair<string, string>> RuntimeFacts { get; private init; } = [];
    public IReadOnlyList<SessionFile> Files { get; private init; } = [];

    /// <summary>
    /// Times before the origin give negative seconds.
    /// </summary>
    public double SecondsOf(DateTime utc) => (utc - OriginUtc).TotalSeconds;
    /// <summary>
    /// epochMs counts milliseconds since the Unix epoch in UTC, the scale events carry.
    /// </summary>
    public double SecondsOf(long epochMs) => SecondsOf(DateTime.UnixEpoch.AddMilliseconds(epochMs));

    /// <summary>
    /// SessionStore uses these names to decide whether a folder is a session and whether it was
    /// imported.
    /// </summary>
    internal const string SessionFile = "session.json", RenderLogFile = "render.log", ImportedFlag = "imported.flag";

    /// <summary>Reads a session folder. Throws when it isn't one (no session.json and no render.log) or
    /// when session.json is not JSON.</summary>
    public static SessionReport Load(string directory, bool imported)
    {
        directory = Path.GetFullPath(directory);
        var sessionPath = Path.Combine(directory, SessionFile);
        var logPath = Path.Combine(directory, RenderLogFile);
        // A folder needs at least one of the two files; every other file is optional.
        if (!File.Exists(sessionPath) && !File.Exists(logPath))
            throw new InvalidDataException(Localization.L.F("reports.error.notSession", Path.GetFileName(directory)));
        // Without session.json an empty object stands in, so every Get, Str and Int below reads
        // null and its fallback applies.
        using var doc = File.Exists(sessionPath) ? JsonDocument.Parse(File.ReadAllText(sessionPath)) : JsonDocument.Parse("{}");
        var s = doc.RootElement;
        var plan = s.Get("plan");
        var glasses = s.Get("glasses");
        var device = s.Get("device");

        // With no render.log, Blocks is empty and HasRenderLog is false.
        var lines = File.Exists(logPath) ? File.ReadAllLines(logPath) : [];
        var log = RenderLog.Parse(lines);
        var blocks = log.Blocks;
        // events.jsonl wins over the render log's event lines whenever the file exists, even when
        // it is empty.
        var events = ReadEvents(Path.Combine(directory, "events.jsonl"), log.Events);
        var id = s.Str("id") ?? Path.GetFileName(directory);
        // Without startedUtc the start comes from an id that begins with a yyyyMMdd-HHmmss stamp;
        // any other id leaves it null.
        var started = s.Time("startedUtc") ?? FromId(id);
        var ended = s.Time("endedUtc");
        // Origin fallback chain: the recorded start, else the first block's arrival, else the
        // first event's time, else the Unix epoch itself.
        var origin = started ?? blocks.Select(b => (DateTime?)b.ArrivedUtc).FirstOrDefault()
            ?? events.Select(e => (DateTime?)DateTime.UnixEpoch.AddMilliseconds(e.EpochMs)).FirstOrDefault() ?? DateTime.UnixEpoch;
        var ends = new List<DateTime>();
        if (ended is { } en) ends.Add(en);
        if (blocks.Count > 0) ends.Add(blocks[^1].ArrivedUtc);
        // Uses the largest epochMs instead of the last event, so the order of the list does not
        // matter here.
        if (events.Count > 0) ends.Add(DateTime.UnixEpoch.AddMilliseconds(events.Max(e => e.EpochMs)));
        var facts = ReadObject(Path.Combine(directory, "facts.json"));
        // Looks for a zip beside the folder with the same name; the trim stops a trailing
        // separator from giving a name like "X\.zip".
        var zip = directory.TrimEnd(Path.DirectorySeparatorChar) + ".zip";
        var feedback = s.Get("feedback");

        // Benchmarks sort by the number after "benchmark-", so benchmark-10 follows benchmark-9,
        // and a name without a number goes last; files TryLoad rejects are dropped. Files lists
        // the folder recursively, ordered case-insensitively by relative path.
        return new SessionReport
        {
            Directory = directory,
            Id = id,
            ZipPath = File.Exists(zip) ? zip : null,
            Imported = imported || File.Exists(Path.Combine(directory, ImportedFlag)),
            StartedUtc = started,
            EndedUtc = ended,
            OriginUtc = origin,
            EndSeconds = ends.Count == 0 ? 0 : Math.Max(0, (ends.Max() - origin).TotalSeconds),
            Outcome = s.Str("outcome") ?? "",
            FailureMessage = s.Str("failureMessage"),
            Note = string.IsNullOrWhiteSpace(s.Str("note")) ? null : s.Str("note"),
            Feedback = feedback is null ? null : new SessionFeedback(feedback.Value.Bool("latency"), feedback.Value.Bool("frameDrops"), feedback.Value.Bool("jitter")),
            ProblemCount = s.Int("problemCount") ?? events.Count(e => e.IsProblem),
            PlanName = plan?.Str("name") ?? "",
            PlanKind = plan?.Str("kind"),
            PlanProgramName = plan?.Str("programName"),
            PlanSwitchMode = plan?.Str("switchMode"),
            PlanSwitchIntervalSeconds = plan?.Int("switchIntervalSeconds"),
            PlanSwitches = plan?.Int("switches"),
            // A level of 0 is the writer's "not mixed".
            PlanMixedLevel = plan?.Int("mixedLevel") is > 0 and var level ? level : null,
            PlanDurationMinutes = plan?.Int("durationMinutes"),
            PlanRestartApp = plan?.Bool("restartApp") ?? false,
            PlanRestartRuntime = plan?.Bool("restartRuntime") ?? false,
            GlassesModel = glasses?.Str("model"),
            GlassesDisplayMode = glasses?.Str("displayMode"),
            GlassesDisplayHz = glasses?.Int("displayHz"),
            GlassesFirmware = glasses?.Str("firmware"),
            RuntimeVersion = s.Get("runtime")?.Str("version"),
            DeviceFamily = device?.Str("family"),
            DeviceModel = device?.Str("model"),
            Cpu = device?.Str("cpu"),
            Gpu = device?.Str("gpu"),
            Os = device?.Str("os"),
            RenderLogLines = lines,
            Blocks = blocks,
            Kpis = SessionKpis.From(blocks, events),
            Events = events,
            SessionStarts = s.Int("sessionStarts") ?? 0,
            SessionFailures = s.Get("sessionFailures") is { ValueKind: JsonValueKind.Array } f ? f.EnumerateArray().Select(x => x.ToString()).ToList() : [],
            Benchmarks = System.IO.Directory.EnumerateFiles(directory, "benchmark-*.json")
                .OrderBy(p => int.TryParse(Path.GetFileNameWithoutExtension(p)["benchmark-".Length..], out var n) ? n : int.MaxValue)
                .Select(BenchmarkEnvelope.TryLoad).OfType<BenchmarkEnvelope>().ToList(),
            CheckStatuses = ReadObject(Path.Combine(directory, "checks.json")) is { } checks
                ? checks.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Str("status") ?? "") : new Dictionary<string, string>(),
            CheckFacts = Pairs(facts?.Get("checks")),
            DeviceFacts = Pairs(facts?.Get("device")),
            RuntimeFacts = Pairs(facts?.Get("runtime")),
            Files = System.IO.Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Select(p => new SessionFile(Path.GetRelativePath(directory, p), p, new FileInfo(p).Length))
                .OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    /// <summary>events.jsonl as the writer left it; a session without one (an imported bare log) takes the
    /// event lines of its render log instead. Lines that don't parse are skipped.</summary>
    static IReadOnlyList<SessionEvent> ReadEvents(string path, IReadOnlyList<SessionEvent> logEvents)
    {
        // Returns the render log's events unchanged when the file is absent.
        if (!File.Exists(path)) return logEvents;
        var list = new List<SessionEvent>();
        foreach (var line in File.ReadLines(path).Where(l => l.Trim().Length > 0))
        {
            // A line that fails to parse, or that deserializes to null, is skipped so the
            // remaining lines still load.
            try { if (JsonSerializer.Deserialize<SessionEvent>(line, JsonSerializerOptions.Web) is { } e) list.Add(e); }
            catch (JsonException) { }
        }
        // Sorted by epochMs, which makes the first element the earliest one that Load's origin
        // fallback picks.
        return list.OrderBy(e => e.EpochMs).ToList();
    }

    /// <summary>
    /// Null when the file is missing, is not valid JSON, or has a root that is not an object.
    /// </summary>
    static JsonElement? ReadObject(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(path));
            // Clone is needed because the document is disposed on return; only the clone outlives
            // it.
            return d.RootElement.ValueKind == JsonValueKind.Object ? d.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Flattens one object into name and text pairs in document order. Strings come back without
    /// quotes and other values keep their raw JSON, so 16 gives "16" and a nested object gives its
    /// JSON text. A null or non-object input gives an empty list.
    /// </summary>
    static IReadOnlyList<KeyValuePair<string, string>> Pairs(JsonElement? o) => o is { ValueKind: JsonValueKind.Object } e
        ? e.EnumerateObject().Select(p => new KeyValuePair<string, string>(p.Name, p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText())).ToList()
        : [];

    /// <summary>The id is the local start time (yyyyMMdd-HHmmss[-n]); used when session.json has none.</summary>
    internal static DateTime? FromId(string id) =>
        id.Length >= 15 && DateTime.TryParseExact(id[..15], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t)
            ? t.ToUniversalTime() : null;
}

/// <summary>Tolerant readers for session files written by different builds: a missing member or one of
/// another type reads as null.</summary>
static class JsonRead
{
    /// <summary>
    /// An explicit JSON null counts as absent. A receiver that is not an object also gives null, so
    /// chained reads on a missing section stay null instead of throwing.
    /// </summary>
    public static JsonElement? Get(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? v : null;

    /// <summary>
    /// Numbers and booleans return their raw text, so 60 gives "60" and true gives "true"; arrays
    /// and objects give null.
    /// </summary>
    public static string? Str(this JsonElement e, string name) => e.Get(name) is { } v
        ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False ? v.GetRawText() : null
        : null;

    /// <summary>
    /// JSON numbers are rounded with Math.Round's default to-even rule, so 2.5 gives 2 and 3.5
    /// gives 4. A string holding a whole number such as "42" parses, while "4.5" as a string gives
    /// null.
    /// </summary>
    public static int? Int(this JsonElement e, string name) => e.Get(name) is { } v
        ? v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? (int)Math.Round(d)
        : v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null
        : null;

    /// <summary>
    /// Only the JSON literals true and false count; the string "true" reads as null.
    /// </summary>
    public static bool? Bool(this JsonElement e, string name) => e.Get(name) is { } v
        ? v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : null
        : null;

    /// <summary>
    /// Text without an offset is taken as UTC and text with one is converted to UTC, so either way
    /// the result is a UTC time.
    /// </summary>
    public static DateTime? Time(this JsonElement e, string name) =>
        e.Str(name) is { } t && DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}
