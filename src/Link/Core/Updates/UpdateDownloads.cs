namespace Link.Core.Updates;

/// <summary>
/// The app's downloads live in one folder per version under the updates folder. These only ever touch
/// those version folders: the loose files beside them (the pending record, <c>patch-failed.txt</c>, the
/// install logs) and the other components' folders stay.
/// </summary>
public static class UpdateDownloads
{
    /// <summary>Removes the downloads of <paramref name="version"/> and older; the count removed.</summary>
    public static int RemoveNotNewerThan(string dir, string version)
        => Remove(dir, v => AppVersion.Compare(v, version) <= 0);

    /// <summary>Removes every version folder but <paramref name="version"/>'s; null removes them all.</summary>
    public static void KeepVersion(string dir, string? version)
        => Remove(dir, v => version == null || AppVersion.Compare(v, version) != 0);

    /// <summary>Removes everything in a version folder but the named file.</summary>
    public static void KeepFile(string dir, string fileName)
        => RemoveFiles(dir, "*", f => !string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Deletes the files of <paramref name="dir"/> matching <paramref name="pattern"/> that
    /// <paramref name="drop"/> picks; one that can't be deleted is left for next time. The count removed.</summary>
    internal static int RemoveFiles(string dir, string pattern, Func<string, bool> drop)
    {
        if (!Directory.Exists(dir)) return 0;
        int removed = 0;
        foreach (var f in Directory.EnumerateFiles(dir, pattern))
            if (drop(f))
                try { File.Delete(f); removed++; } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return removed;
    }

    static int Remove(string dir, Func<string, bool> drop)
    {
        if (!Directory.Exists(dir)) return 0;
        int removed = 0;
        foreach (var d in Directory.EnumerateDirectories(dir))
        {
            var name = Path.GetFileName(d);
            if (!AppVersion.IsVersion(name) || !drop(name)) continue;
            // A file the installer still holds stays until the next start.
            try { Directory.Delete(d, recursive: true); removed++; }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return removed;
    }
}
