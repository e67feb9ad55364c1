using Link.Core.Analysis;

namespace Link.Core.Reports;

/// <summary>One computer of the local fleet (same family, model, CPU and GPU) with its sessions, newest
/// first (never empty).</summary>
public sealed class FleetDevice
{
    public FleetDevice(IReadOnlyList<FleetRecord> records)
    {
        Records = records;
        var a = records[0].Analysis;
        (Family, Model, Cpu, Gpu) = (a.DeviceFamily, a.DeviceModel, a.Cpu, a.Gpu);
        // The newest session that measured something decides; older ones may predate a fix.
        var measured = records.FirstOrDefault(r => r.Analysis.Verdict is not (AnalysisVerdict.NeedsData or AnalysisVerdict.NotSupported));
        Verdict = measured?.Analysis.Verdict
            ?? (records.Any(r => r.Analysis.Verdict == AnalysisVerdict.NotSupported) ? AnalysisVerdict.NotSupported : AnalysisVerdict.NeedsData);
        // Every issue code any session of the device showed, worst first, then the most frequent.
        IssueCodes = records.SelectMany(r => r.Analysis.Findings.Where(f => f.Severity != FindingSeverity.Info))
            .GroupBy(f => f.Code)
            .OrderByDescending(g => g.Max(f => f.Severity)).ThenByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key).ToList();
    }

    public IReadOnlyList<FleetRecord> Records { get; }
    public string? Family { get; }
    public string? Model { get; }
    public string? Cpu { get; }
    public string? Gpu { get; }
    public AnalysisVerdict Verdict { get; }
    public IReadOnlyList<string> IssueCodes { get; }

    /// <summary>"nvidia", "amd", "intel" or "other" — the fleet view's GPU groups.</summary>
    public string GpuVendor => Gpu?.ToUpperInvariant() switch
    {
        { } g when g.Contains("NVIDIA") || g.Contains("GEFORCE") || g.Contains("QUADRO") => "nvidia",
        { } g when g.Contains("AMD") || g.Contains("RADEON") => "amd",
        { } g when g.Contains("INTEL") => "intel",
        _ => "other",
    };

    /// <summary>The mean of one analysis counter over the sessions that have it; null when none has.</summary>
    public double? Average(string counterKey)
    {
        var values = Records.Where(r => r.Analysis.Counters.ContainsKey(counterKey)).Select(r => r.Analysis.Counters[counterKey]).ToList();
        return values.Count == 0 ? null : values.Average();
    }
}
