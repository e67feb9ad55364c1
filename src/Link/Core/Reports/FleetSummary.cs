using System.Globalization;
using System.Text;
using Link.Core.Analysis;
using Link.Core.Localization;

namespace Link.Core.Reports;

/// <summary>The local fleet: sessions grouped per computer, the issues they share, and the CSV export.</summary>
public static class FleetSummary
{
    static string Key(SessionAnalysis a) =>
        string.Join("\u001f", a.DeviceFamily, a.DeviceModel, a.Cpu, a.Gpu).ToUpperInvariant();

    /// <summary>One device per computer, the most recently measured first.</summary>
    public static IReadOnlyList<FleetDevice> Devices(IReadOnlyList<FleetRecord> records) =>
        records.GroupBy(r => Key(r.Analysis))
            .Select(g => new FleetDevice(g.OrderByDescending(r => r.StartedUtc ?? DateTime.MinValue).ToList()))
            .OrderByDescending(d => d.Records[0].StartedUtc ?? DateTime.MinValue)
            .ToList();

    /// <summary>Each issue code with the devices that show it: worst first, then the most widespread.</summary>
    public static IEnumerable<FleetIssue> Issues(IReadOnlyList<FleetDevice> devices) =>
        devices.SelectMany(d => d.IssueCodes.Select(code => (code, d)))
            .GroupBy(x => x.code)
            .Select(g => new FleetIssue(g.Key, Severity(g.Key, g.Select(x => x.d)), g.Select(x => x.d).ToList()))
            .OrderByDescending(i => i.Severity).ThenByDescending(i => i.Devices.Count).ThenBy(i => i.Code, StringComparer.Ordinal);

    static FindingSeverity Severity(string code, IEnumerable<FleetDevice> devices) =>
        devices.SelectMany(d => d.Records).SelectMany(r => r.Analysis.Findings).Where(f => f.Code == code).Max(f => f.Severity);

    /// <summary>The short plain name of an issue code (its finding title); the code itself when untranslated.</summary>
    public static string CodeName(string code)
    {
        var key = $"analysis.{code}.title";
        var t = L.T(key);
        return t == key ? code : t;
    }

    static readonly string[] CsvCounters =
        ["appFpsAvg", "appFpsLow5", "warpOnTimePct", "dropsPerMinute", "appLatePerMinute", "m2pAvgMs", "baselineAppFps", "warpLatePctSteady", "warpDropsPerMinuteSteady", "problemEvents", "renderLogSeconds"];

    /// <summary>One row per session: identity, device, verdict, issue codes and the analysis counters
    /// (invariant numbers, empty where unknown). Headers stay in English so sheets can refer to them.</summary>
    public static string ToCsv(IReadOnlyList<FleetRecord> records)
    {
        var sb = new StringBuilder();
        void row(IEnumerable<string?> cells) => sb.Append(string.Join(",", cells.Select(Cell))).Append("\r\n");
        row(new[] { "session", "started", "imported", "family", "model", "cpu", "gpu", "verdict", "issueCount", "issues" }.Concat(CsvCounters));
        foreach (var r in records)
        {
            var a = r.Analysis;
            row(new[]
            {
                Path.GetFileName(r.Directory), r.StartedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                r.Imported ? "yes" : "no", a.DeviceFamily, a.DeviceModel, a.Cpu, a.Gpu, a.Verdict.ToString(),
                a.IssueCount.ToString(CultureInfo.InvariantCulture),
                string.Join(" ", a.Findings.Where(f => f.Severity != FindingSeverity.Info).Select(f => f.Code).Distinct()),
            }.Concat(CsvCounters.Select(k => a.Counters.TryGetValue(k, out var v) ? v.ToString("0.###", CultureInfo.InvariantCulture) : "")));
        }
        return sb.ToString();
    }

    static string Cell(string? v) => v is null ? ""
        : v.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
}
