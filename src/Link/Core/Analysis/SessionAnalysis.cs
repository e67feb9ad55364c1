using System.Text.Json;
using System.Text.Json.Serialization;
using Link.Core.Localization;

namespace Link.Core.Analysis;

/// <summary>A session's diagnostic result, the content of its analysis.json. Device facts ride along so
/// the fleet view can group sessions without reopening them.</summary>
public sealed class SessionAnalysis
{
    /// <summary>Bumped whenever the rules change; readers ask for a minimum and reanalyse older files.</summary>
    public const int CurrentVersion = 14;
    const string FileName = "analysis.json";

    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public int AnalyzerVersion { get; init; } = CurrentVersion;
    public AnalysisVerdict Verdict { get; init; }
    public IReadOnlyList<Finding> Findings { get; init; } = [];
    public IReadOnlyDictionary<string, double> Counters { get; init; } = new Dictionary<string, double>();
    public int IssueCount { get; init; }
    /// <summary>Seconds at which the user unplugged the glasses.</summary>
    public IReadOnlyList<double> UserOpts { get; init; } = [];
    /// <summary>Seconds at which the app crashed.</summary>
    public IReadOnlyList<double> Crashes { get; init; } = [];
    public BenchmarkQuality? BenchmarkQuality { get; init; }
    public string? DeviceFamily { get; init; }
    public string? DeviceModel { get; init; }
    public string? Cpu { get; init; }
    public string? Gpu { get; init; }

    /// <summary>The analyzer's own one-line reading, in the current language.</summary>
    [JsonIgnore]
    public string Headline => Verdict switch
    {
        AnalysisVerdict.Healthy => L.T("analysis.headline.healthy"),
        AnalysisVerdict.Failed => L.T("analysis.headline.failed"),
        AnalysisVerdict.NotSupported => L.T("analysis.headline.notSupported"),
        AnalysisVerdict.Issues => L.F(IssueCount == 1 ? "analysis.headline.countOne" : "analysis.headline.countMany", IssueCount),
        _ => L.T("analysis.headline.noData"),
    };

    /// <summary>The stored reading of a session, when there is one written by analyzer version minVersion or
    /// later; null when it is missing, unreadable or older.</summary>
    public static SessionAnalysis? TryRead(string directory, int minVersion)
    {
        try
        {
            var a = JsonSerializer.Deserialize<SessionAnalysis>(File.ReadAllText(Path.Combine(directory, FileName)), Options);
            return a is not null && a.AnalyzerVersion >= minVersion ? a : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Writes analysis.json into the session folder (through a temporary file, so a reader never sees
    /// half of it).</summary>
    public void Write(string directory)
    {
        var path = Path.Combine(directory, FileName);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Options));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
