using System.Text.Json;
using System.Text.Json.Serialization;
using Link.Core.Benchmark;
using Link.Core.Monitoring;

namespace Link.Core;

/// <summary>The hub's persisted settings, kept as JSON at <see cref="LinkPaths.SettingsFile"/> and sent whole
/// over RPC. Every public settable property is one patchable setting whose JSON name is its CLR name.</summary>
public sealed class LinkSettings
{
    static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>UI language; null or empty follows the system.</summary>
    public string? Language { get; set; }
    public bool DeveloperMode { get; set; }
    /// <summary>Set once the first start has turned start-with-Windows on.</summary>
    public bool AutoStartDefaulted { get; set; }
    /// <summary>How many diagnostic sessions to keep; zero or less keeps all.</summary>
    public int KeepSessions { get; set; } = 20;
    public int ConsentVersion { get; set; }
    public DateTime? ConsentAcceptedUtc { get; set; }
    public string? FeedbackEmail { get; set; }
    /// <summary>The log range last chosen for export, as a <see cref="Logs.LogExportRange"/> key.</summary>
    public string? LogExportRange { get; set; }
    public int GlassesViewScale { get; set; } = 1;
    public bool RecordMicrophone { get; set; }
    public bool UseCamera { get; set; }
    public bool RecordPcSound { get; set; } = true;
    public bool TrayHintShown { get; set; }
    public bool UsageReports { get; set; } = true;
    /// <summary>Stable anonymous id of this install, made on first load.</summary>
    public string InstallId { get; set; } = "";
    public bool ExperimentalFeatures { get; set; }
    /// <summary>Null means the default thresholds.</summary>
    public PerfThresholds? PerfThresholds { get; set; }
    /// <summary>The user's own test programs.</summary>
    public List<UserTestApp> TestApps { get; set; } = new();
    /// <summary>Official test program id → the exe the user put in its place.</summary>
    public Dictionary<string, string> ProgramOverrides { get; set; } = new();

    /// <summary>Reads the settings file; a missing or unreadable file gives the defaults, never a throw.</summary>
    public static LinkSettings Load()
    {
        LinkSettings? s = null;
        try
        {
            if (File.Exists(LinkPaths.SettingsFile))
                s = JsonSerializer.Deserialize<LinkSettings>(File.ReadAllText(LinkPaths.SettingsFile), FileOptions);
        }
        catch (Exception) { }
        s ??= new LinkSettings();
        if (string.IsNullOrEmpty(s.InstallId)) s.InstallId = Guid.NewGuid().ToString();
        return s;
    }

    /// <summary>Writes through a temporary file so a crash mid-write never leaves a torn settings file.</summary>
    public void Save()
    {
        var path = LinkPaths.SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, FileOptions));
        File.Move(tmp, path, true);
    }
}
