using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Link.Core.Feedback;

/// <summary>A file the user picked to attach, as found on disk now.</summary>
public sealed record FeedbackAttachment(string Path, string Name, long Bytes, bool Exists);

/// <summary>A built feedback zip. <see cref="SkippedAttachments"/> are the picked files that could not be read
/// when packing.</summary>
public sealed record FeedbackPackage(string Id, string ZipPath, long ZipBytes, bool DiagnosticsIncluded,
    string? DiagnosticsError, IReadOnlyList<string> SkippedAttachments);

/// <summary>Packs a report into one zip: <c>report.json</c> (the form and this PC's context), the attachments
/// under <c>attachments/</c>, and, when a collector is given, the diagnostics it writes under <c>diagnostics/</c>.</summary>
public static class FeedbackPackager
{
    const string Prefix = "feedback-";

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // the user's own words stay readable
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static IReadOnlyList<FeedbackAttachment> Describe(IEnumerable<string>? paths)
    {
        if (paths is null) return [];
        return paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p =>
        {
            var full = Path.GetFullPath(p);
            var info = new FileInfo(full);
            return new FeedbackAttachment(full, info.Name, info.Exists ? info.Length : 0, info.Exists);
        }).ToList();
    }

    /// <summary>Writes the package into <paramref name="dir"/>. A collector that fails leaves the logs out and
    /// says why in <see cref="FeedbackPackage.DiagnosticsError"/>; the report itself is still packed.</summary>
    public static FeedbackPackage Build(FeedbackReport report, FeedbackContext context, string dir, Action<string>? collectDiagnostics)
    {
        Directory.CreateDirectory(dir);
        var now = DateTime.Now;
        string id, zipPath;
        do
        {
            id = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Random.Shared.Next(0x10000).ToString("X4", CultureInfo.InvariantCulture);
            zipPath = Path.Combine(dir, Prefix + id + ".zip");
        } while (File.Exists(zipPath));
        var work = Path.Combine(dir, ".collect-" + id);
        bool included = false;
        string? error = null;
        var skipped = new List<string>();
        try
        {
            if (collectDiagnostics is not null)
            {
                try
                {
                    collectDiagnostics(work);
                    included = true;
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
            }

            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                var names = new List<string>();
                foreach (var path in report.Attachments)
                {
                    var name = Unique(Path.GetFileName(path), names);
                    try
                    {
                        zip.CreateEntryFromFile(path, "attachments/" + name);
                        names.Add(name);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // The file went away or is locked since it was picked: the report goes without it.
                        skipped.Add(path);
                    }
                }
                if (included && Directory.Exists(work))
                    foreach (var file in Directory.EnumerateFiles(work, "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(file, "diagnostics/" + Path.GetRelativePath(work, file).Replace('\\', '/'));

                var doc = new JsonObject
                {
                    ["id"] = id,
                    ["created"] = now.ToString("o", CultureInfo.InvariantCulture),
                    ["source"] = "liquid-hub",
                    ["report"] = JsonSerializer.SerializeToNode(report with { Attachments = names }, Json),
                    ["context"] = JsonSerializer.SerializeToNode(context, Json),
                    ["logsIncluded"] = included,
                    ["logsError"] = error,
                };
                using var w = new StreamWriter(zip.CreateEntry("report.json").Open());
                w.Write(doc.ToJsonString(Json));
            }
        }
        catch
        {
            try { File.Delete(zipPath); } catch { }
            throw;
        }
        finally
        {
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
        }
        return new FeedbackPackage(id, zipPath, new FileInfo(zipPath).Length, included, error, skipped);
    }

    /// <summary>Keeps the newest <paramref name="keep"/> packages in <paramref name="dir"/> and deletes the rest.</summary>
    public static void Prune(string dir, int keep)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var old in new DirectoryInfo(dir).EnumerateFiles(Prefix + "*.zip")
                     .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name).Skip(Math.Max(0, keep)))
        {
            try { old.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Two picked files can share a name from different folders; the second becomes "name (2).ext".</summary>
    static string Unique(string name, List<string> taken)
    {
        var candidate = name;
        for (var n = 2; taken.Contains(candidate, StringComparer.OrdinalIgnoreCase); n++)
            candidate = $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";
        return candidate;
    }
}
