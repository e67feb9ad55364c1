namespace Link.Core.Updates;

/// <summary>The installers' own logs (<c>install-&lt;version&gt;.log</c>): the last few are kept to explain a
/// failed update later, older ones go.</summary>
public static class UpdateLogs
{
    const int Keep = 5;

    public static void Prune(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var f in new DirectoryInfo(dir).GetFiles("install-*.log").OrderByDescending(f => f.LastWriteTimeUtc).Skip(Keep))
            try { f.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
