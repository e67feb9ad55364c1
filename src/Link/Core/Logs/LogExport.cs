using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Link.Core.Checks;
using Link.Core.Health;
using Link.Core.Hosts;
using Link.Core.Runtime;

namespace Link.Core.Logs;

public sealed record LogExportResult(string ZipPath, long ZipBytes);

/// <summary>Gathers what support needs to read a problem: the hub's and the runtime's logs for a range, and a
/// summary of this PC, its health and the last end-user checks. <see cref="Export"/> zips it into
/// <see cref="LinkPaths.ExportsDir"/>; <see cref="Collect"/> writes the same into a folder (a feedback package).</summary>
public static class LogExport
{
    /// <summary>A last-run export with no run in the service log covers this much instead.</summary>
    const int NoRunMinutes = 60;

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // localized texts stay readable
        IncludeFields = true, // tuples such as the panel mode are fields
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        Converters = { new JsonStringEnumConverter() },
    };

    public static LogExportResult Export(IDeviceHost host, LinkSettings settings, RuntimeSnapshot runtime, HealthMonitor health,
        IReadOnlyList<(ICheck Check, CheckResult Result)> checks, LogExportRange range)
    {
        var dir = LinkPaths.ExportsDir;
        Directory.CreateDirectory(dir);
        var work = Path.Combine(dir, ".collect-" + Guid.NewGuid().ToString("N"));
        try
        {
            Collect(work, host, settings, runtime, health, checks, range);
            var name = "liquid-logs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var zip = Path.Combine(dir, name + ".zip");
            for (var n = 2; File.Exists(zip); n++) zip = Path.Combine(dir, $"{name}-{n}.zip");
            ZipFile.CreateFromDirectory(work, zip, CompressionLevel.Optimal, false);
            HubLog.Write("logs", $"exported {range.AnalyticsName} to {zip}");
            return new LogExportResult(zip, new FileInfo(zip).Length);
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>Writes the logs (<c>logs/hub</c>, <c>logs/runtime</c>) and <c>system.json</c>, <c>health.json</c>,
    /// <c>checks.json</c> into <paramref name="dir"/>. A summary part that cannot be read says so in its place
    /// rather than failing the export.</summary>
    public static void Collect(string dir, IDeviceHost host, LinkSettings settings, RuntimeSnapshot runtime, HealthMonitor health,
        IReadOnlyList<(ICheck Check, CheckResult Result)> checks, LogExportRange range)
    {
        Directory.CreateDirectory(dir);
        var from = Start(range, out var run);
        CopyLogs(Path.GetDirectoryName(LinkPaths.LinkLog)!, Path.Combine(dir, "logs", "hub"), from);
        CopyLogs(Path.GetDirectoryName(LinkPaths.ServiceLog)!, Path.Combine(dir, "logs", "runtime"), from);

        var system = new JsonObject
        {
            ["created"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
            ["range"] = new JsonObject
            {
                ["key"] = range.Key,
                ["name"] = range.AnalyticsName,
                ["from"] = from == DateTime.MinValue ? null : from.ToString("o", CultureInfo.InvariantCulture),
                ["runtimeRun"] = run is null ? null : JsonSerializer.SerializeToNode(run, Json),
            },
            ["app"] = new JsonObject
            {
                ["version"] = typeof(LinkPaths).Assembly.GetName().Version?.ToString(3),
                ["language"] = Localization.L.Language,
                ["developerMode"] = settings.DeveloperMode,
            },
            ["os"] = RuntimeInformation.OSDescription,
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString(),
            ["dotnet"] = Environment.Version.ToString(),
        };
        Part(system, "device", () => host.GetDeviceInfo());
        Part(system, "usb", () => host.GetUsbDevices());
        Part(system, "displays", () => host.GetDisplays());
        Part(system, "power", () => host.GetPowerInfo());
        Part(system, "runtime", () => runtime);
        Part(system, "settings", () =>
        {
            // The email and the analytics id identify the person; support does not need them.
            var s = JsonSerializer.SerializeToNode(settings, Json)!.AsObject();
            s.Remove(nameof(LinkSettings.FeedbackEmail));
            s.Remove(nameof(LinkSettings.InstallId));
            return s;
        });
        Write(dir, "system.json", system);

        var state = new JsonObject();
        Part(state, "current", () => health.Current);
        Part(state, "history", () => health.History());
        Part(state, "glasses", () => health.Glasses);
        Part(state, "runtimeClients", () => health.RuntimeClients());
        Write(dir, "health.json", state);

        var results = new JsonArray();
        foreach (var (check, result) in checks)
            results.Add(new JsonObject
            {
                ["id"] = check.Id,
                ["title"] = check.Title,
                ["status"] = result.Status.ToString().ToLowerInvariant(),
                ["summary"] = result.Summary,
                ["detail"] = result.Detail,
            });
        Write(dir, "checks.json", results);
    }

    /// <summary>The first moment the range covers, in local time; <see cref="DateTime.MinValue"/> for everything.</summary>
    static DateTime Start(LogExportRange range, out RuntimeRun? run)
    {
        run = null;
        if (range.IsAll) return DateTime.MinValue;
        if (range.Minutes is int m)
        {
            var now = DateTime.Now;
            // A span longer than the calendar reaches back to the beginning instead of overflowing.
            return m >= (now - DateTime.MinValue).TotalMinutes ? DateTime.MinValue : now.AddMinutes(-m);
        }
        run = RuntimeRuns.Last(LinkPaths.ServiceLog);
        return run?.StartLocal ?? DateTime.Now.AddMinutes(-NoRunMinutes);
    }

    /// <summary>Copies every log in <paramref name="source"/> (not its subfolders) keeping the lines written since
    /// <paramref name="from"/>. A line without a time stamp belongs to the stamped line above it; a file with no
    /// stamps at all goes whole when it was written in the range.</summary>
    static void CopyLogs(string source, string target, DateTime from)
    {
        if (!Directory.Exists(source)) return;
        foreach (var file in Directory.EnumerateFiles(source))
        {
            try
            {
                var mtime = File.GetLastWriteTime(file);
                if (mtime < from) continue;
                Directory.CreateDirectory(target);
                var dest = Path.Combine(target, Path.GetFileName(file));
                // Lines ahead of the first stamp (a header, or a file without stamps) go with the file, which
                // was written in the range.
                var keep = true;
                long written = 0;
                using (var input = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8))
                using (var output = new StreamWriter(dest, false, new UTF8Encoding(false)))
                {
                    while (input.ReadLine() is { } line)
                    {
                        if (LogLines.TrySplit(line, out var utc, out _)) keep = utc.ToLocalTime() >= from;
                        if (!keep) continue;
                        output.WriteLine(line);
                        written++;
                    }
                }
                if (written == 0) File.Delete(dest);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    static void Part(JsonObject into, string name, Func<object?> read)
    {
        try
        {
            into[name] = read() is { } value ? value as JsonNode ?? JsonSerializer.SerializeToNode(value, value.GetType(), Json) : null;
        }
        catch (Exception e)
        {
            into[name] = "unavailable: " + e.Message;
        }
    }

    static void Write(string dir, string name, JsonNode node)
        => File.WriteAllText(Path.Combine(dir, name), node.ToJsonString(Json), new UTF8Encoding(false));
}
