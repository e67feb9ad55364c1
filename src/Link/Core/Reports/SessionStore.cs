using System.IO.Compression;
using System.Text.Json;
using Link.Core.Analysis;
using Link.Core.Localization;

namespace Link.Core.Reports;

/// <summary>The archive of session folders under one root (the standard sessions folder or the one given
/// with --sessions): listing, importing a session zip or folder, deleting and pruning.</summary>
public sealed class SessionStore
{
    public SessionStore(string root) => Root = Path.GetFullPath(root);

    public string Root { get; }

    /// <summary>Every session folder under the root, newest first. A folder counts when it holds a
    /// session.json or a render.log; one that can't be read is left out.</summary>
    public IReadOnlyList<SessionListEntry> List()
    {
        if (!Directory.Exists(Root)) return [];
        var list = new List<SessionListEntry>();
        foreach (var dir in Directory.EnumerateDirectories(Root))
        {
            try { if (Read(dir) is { } e) list.Add(e); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { }
        }
        return list.OrderByDescending(e => e.StartedUtc ?? DateTime.MinValue).ThenByDescending(e => e.Id, StringComparer.Ordinal).ToList();
    }

    static SessionListEntry? Read(string dir)
    {
        var sessionPath = Path.Combine(dir, SessionReport.SessionFile);
        if (!File.Exists(sessionPath))
            return File.Exists(Path.Combine(dir, SessionReport.RenderLogFile)) ? Entry(SessionReport.Load(dir, false)) : null;
        using var doc = JsonDocument.Parse(File.ReadAllText(sessionPath));
        var s = doc.RootElement;
        var id = s.Str("id") ?? Path.GetFileName(dir);
        // The figures come from the stored analysis; a session without a current one is analysed once here,
        // which writes it for the next listing.
        var a = SessionAnalysis.TryRead(dir, SessionAnalysis.CurrentVersion);
        if (a is null)
        {
            try { a = SessionAnalyzer.AnalyzeDirectory(dir, imported: false); } catch { /* listed without figures */ }
        }
        var zip = dir.TrimEnd(Path.DirectorySeparatorChar) + ".zip";
        return new SessionListEntry(Path.GetFullPath(dir), id,
            s.Time("startedUtc") ?? SessionReport.FromId(id),
            s.Get("plan")?.Str("name") ?? "", s.Get("glasses")?.Str("model"), s.Str("outcome") ?? "",
            Counter(a, "appFpsAvg"), s.Int("problemCount") ?? (int)Counter(a, "problemEvents"), Counter(a, "renderLogSeconds"),
            File.Exists(Path.Combine(dir, SessionReport.ImportedFlag)), File.Exists(zip) ? zip : null);
    }

    static double Counter(SessionAnalysis? a, string key) => a is not null && a.Counters.TryGetValue(key, out var v) ? v : 0;

    static SessionListEntry Entry(SessionReport r) => new(r.Directory, r.Id, r.StartedUtc, r.PlanName, r.GlassesModel, r.Outcome,
        r.Kpis.AppFpsAvg ?? 0, r.ProblemCount, r.Kpis.RenderLogSeconds, r.Imported, r.ZipPath);

    /// <summary>Copies a session (a zip of a session folder, or the folder itself) into the root, marks it
    /// imported and returns its new folder. Throws with a message naming the file when it is missing, is
    /// not a readable zip, or holds no session.</summary>
    public string ImportAny(string path)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        string? temp = null;
        try
        {
            string source;
            if (Directory.Exists(path)) source = path;
            else if (File.Exists(path))
            {
                temp = Path.Combine(Path.GetTempPath(), "session-import-" + Guid.NewGuid().ToString("N"));
                try { ZipFile.ExtractToDirectory(path, temp); }
                catch (InvalidDataException) { throw new InvalidDataException(L.F("reports.import.badZip", name)); }
                source = FindSession(temp) ?? throw new InvalidDataException(L.F("reports.import.notSession", name));
            }
            else throw new FileNotFoundException(L.F("reports.import.missing", name), path);
            if (!IsSession(source)) throw new InvalidDataException(L.F("reports.import.notSession", name));

            // A zip holding the session at its top level is named after the zip, else after the folder.
            var id = Path.GetFileName(source == temp ? Path.ChangeExtension(path, null) : Path.TrimEndingDirectorySeparator(source));
            Directory.CreateDirectory(Root);
            var target = Path.Combine(Root, id);
            for (var n = 2; Directory.Exists(target) || File.Exists(target); n++) target = Path.Combine(Root, $"{id}-{n}");
            Copy(source, target);
            File.WriteAllText(Path.Combine(target, SessionReport.ImportedFlag), path);
            return target;
        }
        finally
        {
            if (temp is not null) try { Directory.Delete(temp, true); } catch (IOException) { }
        }
    }

    static bool IsSession(string dir) =>
        File.Exists(Path.Combine(dir, SessionReport.SessionFile)) || File.Exists(Path.Combine(dir, SessionReport.RenderLogFile));

    /// <summary>The session inside an extracted zip: its top level, or its one folder.</summary>
    static string? FindSession(string dir) =>
        IsSession(dir) ? dir : Directory.GetDirectories(dir) is [var only] && Directory.GetFiles(dir).Length == 0 && IsSession(only) ? only : null;

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>Deletes those sessions' folders (and zips) that lie under the root; returns the ones removed.</summary>
    public IEnumerable<SessionListEntry> Delete(IEnumerable<SessionListEntry> entries)
    {
        var removed = new List<SessionListEntry>();
        foreach (var e in entries)
        {
            var dir = Path.GetFullPath(e.Directory);
            if (!string.Equals(Path.GetDirectoryName(dir), Root, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                var zip = e.ZipPath ?? dir + ".zip";
                if (File.Exists(zip)) File.Delete(zip);
                removed.Add(e);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>Keeps the newest keep recorded sessions and deletes older ones; imported sessions are the
    /// user's own copies and are never pruned. keep ≤ 0 keeps everything. Returns how many went.</summary>
    public int Prune(int keep)
    {
        if (keep <= 0) return 0;
        return Delete(List().Where(e => !e.Imported).Skip(keep).ToList()).Count();
    }
}
