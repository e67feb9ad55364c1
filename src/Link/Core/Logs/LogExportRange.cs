namespace Link.Core.Logs;

/// <summary>How far back a log export reaches: the runtime's last run (no minutes, not all), the last
/// <see cref="Minutes"/> minutes, or everything on disk. A value type, so a saved key read back equals the
/// choice it came from.</summary>
public sealed record LogExportRange(int? Minutes, bool IsAll = false)
{
    public static LogExportRange LastRun { get; } = new(Minutes: null);
    public static LogExportRange All { get; } = new(Minutes: null, IsAll: true);

    /// <summary>The export menu, in the order it is shown: exactly one last-run entry first, everything last.</summary>
    public static IReadOnlyList<LogExportRange> Choices { get; } =
        [LastRun, new(10), new(30), new(60), new(180), new(1440), All];

    /// <summary>The persisted form: "" for the last run, "all", or the minutes.</summary>
    public string Key => IsAll ? "all" : Minutes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>The inverse of <see cref="Key"/>. A missing, unknown or non-positive key falls back to the
    /// last run, the default choice.</summary>
    public static LogExportRange FromKey(string? key)
    {
        if (string.Equals(key, "all", StringComparison.OrdinalIgnoreCase)) return All;
        return int.TryParse(key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var m) && m > 0
            ? new LogExportRange(m)
            : LastRun;
    }

    /// <summary>The analytics <c>range</c> value: "last_run", "all", or the span as "30m" / "3h".</summary>
    public string AnalyticsName => IsAll ? "all"
        : Minutes is not int m ? "last_run"
        : m >= 60 && m % 60 == 0 ? $"{m / 60}h" : $"{m}m";
}
