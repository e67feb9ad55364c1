using System.Diagnostics;
using System.Globalization;
using System.Text;
using Link.Core.Analysis;
using Link.Core.Localization;
using Link.Core.Reports;
using StreamJsonRpc;

namespace Link.Backend.Services;

public sealed partial class RecordsService
{
    [JsonRpcMethod("records.fleetCsv")]
    public Task FleetCsv(string path) => Task.Run(() =>
    {
        // Sessions that fail to load or analyse are left out, as in the fleet view.
        var records = _store.List()
            .Select(e =>
            {
                try { return new FleetRecord(e.Directory, e.StartedUtc, e.Imported, AnalysisFor(e.Directory, e.Imported, null)); }
                catch { return null; }
            })
            .OfType<FleetRecord>()
            .ToList();
        // Written with a byte order mark so spreadsheet tools read it as UTF-8.
        File.WriteAllText(path, FleetSummary.ToCsv(records), new UTF8Encoding(true));
    });

    [JsonRpcMethod("records.import")]
    public Task<ImportResult> Import(string[] paths) => Task.Run(() =>
    {
        string? last = null;
        var failed = new List<KeyValuePair<string, string>>();
        foreach (var p in paths)
        {
            try
            {
                // Only the last successful import is reported. It stays null when every path fails
                // or none is given.
                last = _store.ImportAny(p);
            }
            catch (Exception ex)
            {
                // A failing file is recorded by name and message, and the remaining paths are
                // still imported.
                failed.Add(new KeyValuePair<string, string>(Path.GetFileName(p), ex.Message));
            }
        }
        return new ImportResult(last, failed);
    });

    [JsonRpcMethod("records.delete")]
    public Task<IReadOnlyList<string>> Delete(string[] directories) => Task.Run<IReadOnlyList<string>>(() =>
    {
        if (!CanDeleteHere) return [];
        // Matching against the store ignores case, but the cache entries below are removed by the
        // exact strings the caller passed.
        var doomed = _store.List()
            .Where(e => directories.Contains(e.Directory, StringComparer.OrdinalIgnoreCase))
            .ToList();
        var removed = _store.Delete(doomed);
        lock (_gate)
        {
            // Every requested directory is evicted, including ones the store didn't list or didn't
            // remove.
            foreach (var d in directories)
            {
                _cache.Remove(d);
                _analyses.Remove(d);
            }
        }
        // Reports what the store actually removed, which may be fewer than were asked for.
        return removed.Select(e => e.Directory).ToList();
    });

    [JsonRpcMethod("records.openFolder")]
    public void OpenFolder()
    {
        try
        {
            // The folder is created first so the explorer has something to open on a fresh
            // install. Any failure here is ignored.
            Directory.CreateDirectory(_store.Root);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _store.Root + "\"") { UseShellExecute = true });
        }
        catch
        {
        }
    }

    public static string Clock(double seconds)
    {
        // Rounds before clamping and formatting, so 59.6 s shows "01:00" and a negative reading
        // shows "00:00". The hours part is the total count, so 90000 s reads "25:00:00" rather
        // than wrapping at a day.
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>Output (FPS) readings have no fixed width in the source (55, 41.24, 105) — full precision for
    /// small numbers, rounded once they're only here for color.</summary>
    public static string FormatValue(double v)
    {
        var a = Math.Abs(v);
        // Thresholds use the magnitude, so negatives round like their positive counterparts. For
        // example, 105.4 gives "105", 41.24 gives "41.2" and 5.678 gives "5.68".
        return a >= 100 ? v.ToString("0", CultureInfo.InvariantCulture)
             : a >= 10 ? v.ToString("0.#", CultureInfo.InvariantCulture)
             : v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null becomes an em dash, matching the other display helpers.
    /// </summary>
    static string Num(double? v, string format) =>
        v.HasValue ? v.Value.ToString(format, CultureInfo.InvariantCulture) : "—";

    // A device tag reads better without the trademark marks and branding.
    internal static string? ShortCpu(string? cpu) =>
        cpu?.Replace("(R)", "").Replace("(TM)", "").Replace("CPU", "").Replace("  ", " ").Trim();

    internal static string? ShortGpu(string? gpu) =>
        gpu?.Replace("NVIDIA ", "").Replace("(R)", "").Replace("Laptop GPU", "Laptop").Trim();

    /// <summary>Any of these is openable as-is.</summary>
    static readonly HashSet<string> s_openable =
        new(StringComparer.OrdinalIgnoreCase) { ".json", ".jsonl", ".txt", ".log", ".csv" };

    /// <summary>A reading with its unit (<c>9 ms</c>), or an em dash when there isn't one.</summary>
    internal static string? WithUnit(double? v, string unit) =>
        v is null ? "—" : FormatValue(v.Value) + " " + unit;

    /// <summary>
    /// Same as WithUnit without the unit, for unitless readings.
    /// </summary>
    internal static string? Reading(double? v) => v is null ? "—" : FormatValue(v.Value);

    /// <summary>A signed value (<c>+0.7 ms</c>); signless for a zero (<c>0 dBm</c>), not <c>+0</c>.</summary>
    internal static string? Signed(double? v) => v is null ? "—" : (v.Value > 0 ? "+" : "") + FormatValue(v.Value);

    internal static string Offset(double s)
    {
        // Anything under 0.05 s would print as "0" with the one-decimal format below, so it reads
        // as the present moment instead.
        if (Math.Abs(s) < 0.05) return L.T("reports.moment.offsetNow");
        // Only the magnitude is printed; the before/after wording carries the sign. For example,
        // -1.26 gives "1.3" with the before text.
        var n = Math.Abs(s).ToString("0.#", CultureInfo.InvariantCulture);
        return s < 0 ? L.F("reports.moment.offsetBefore", n) : L.F("reports.moment.offsetAfter", n);
    }

    /// <summary>The group-qualified label screens use (<c>Swapchain Viewport</c>), not the bare key the
    /// blocks collide on.</summary>
    internal static string FieldLabel(BlockField f) => $"{f.Group} {f.Key}";

    /// <summary>The same label, localized; anything the localization doesn't cover yet falls back to the
    /// English name.</summary>
    internal static string LocalizedFieldLabel(BlockField f)
    {
        // Spaces in the group become underscores to form one key segment. A lookup that comes back
        // equal to the key itself is treated as untranslated.
        var key = $"moment.field.{f.Section}.{f.Group.Replace(' ', '_')}.{f.Key}";
        var t = L.T(key);
        return t == key ? FieldLabel(f) : t;
    }

    /// <summary>A report field's value, or an em dash when it's empty or the dash the log writes when
    /// there's none.</summary>
    internal static string? FieldValue(string? v) => string.IsNullOrEmpty(v) || v == "-" ? "—" : v;

    /// <summary>A device's headline: its family, model or CPU, else an unknown-device label.</summary>
    internal static string Heading(FleetDevice d) => d.Family ?? d.Model ?? ShortCpu(d.Cpu) ?? L.T("reports.fleet.unknownDevice");

    /// <summary><see cref="Num"/>, with the unit appended when there's a number to put it on.</summary>
    internal static string Avg(double? v, string format, string unit = "") =>
        v is null ? "—" : v.Value.ToString(format, CultureInfo.InvariantCulture) + unit;

    public sealed partial record FindingDto(
        string Code,
        string Severity,
        string Glyph,
        string SeverityText,
        string Title,
        string Detail,
        string Hint,
        IReadOnlyList<double> Times);
}
