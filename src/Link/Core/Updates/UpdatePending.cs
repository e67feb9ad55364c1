using System.Text.RegularExpressions;
using Link.Core.Localization;

namespace Link.Core.Updates;

/// <summary>
/// An app install handed to the installer. If it works this Hub is replaced before it can say so; the next
/// run loads the record and compares its own version with the one being installed.
/// </summary>
public sealed record UpdatePending(string Version, string InstallerPath, string LogPath, DateTime StartedUtc,
    UpdatePackage Package, Dictionary<string, string> Notes)
{
    public void Save(string dir) => PendingRecord.Save(dir, this);
    public static UpdatePending? Load(string dir) => PendingRecord.Load<UpdatePending>(dir);
    public static void Clear(string dir) => PendingRecord.Clear(dir);

    /// <summary>Went in when this Hub is at or past the version; otherwise the installer's own words.</summary>
    public (bool Ok, string? Reason) Evaluate(string current)
        => AppVersion.Compare(current, Version) >= 0 ? (true, null) : (false, LogReason(LogPath));

    /// <summary>The installer log's last error line, without its time stamp; null without a log or error.</summary>
    public static string? LogReason(string logPath)
        => Lines(logPath).LastOrDefault(l => Failure.IsMatch(l) && !Success.IsMatch(l));

    /// <summary>What to tell the user about a failed install: the common causes in their words, else the
    /// installer's.</summary>
    public static string? UserReason(string logPath)
    {
        if (PatchUnusable(logPath)) return L.T("lq.update.patchUnusable");
        var reason = LogReason(logPath);
        if (reason == null) return null;
        foreach (var (pattern, key) in Causes)
            if (pattern.IsMatch(reason)) return L.T(key);
        return reason;
    }

    /// <summary>The log says the patch does not fit the files installed here.</summary>
    public static bool PatchUnusable(string logPath) => Lines(logPath).Any(l => Patch.IsMatch(l));

    static readonly Regex Stamp = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?\s+");
    static readonly Regex Failure = new(@"error|fail|exception|abort|denied|cannot|could not", RegexOptions.IgnoreCase);
    static readonly Regex Success = new(@"succeeded|no error", RegexOptions.IgnoreCase);
    static readonly Regex Patch = new(@"patch.*(cannot|can't|could not|not applicable|does not match|mismatch)", RegexOptions.IgnoreCase);
    static readonly (Regex, string)[] Causes =
    [
        (new(@"in use|used by another process|code 32\b", RegexOptions.IgnoreCase), "lq.update.reason.inUse"),
        (new(@"access is denied|code 5\b", RegexOptions.IgnoreCase), "lq.update.reason.access"),
        (new(@"disk (is )?full|not enough (disk )?space|code 112\b", RegexOptions.IgnoreCase), "lq.update.reason.disk"),
    ];

    static IEnumerable<string> Lines(string logPath)
    {
        string[] lines;
        try { lines = File.ReadAllLines(logPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
        return lines.Select(l => Stamp.Replace(l, "").Trim()).Where(l => l.Length > 0);
    }
}
