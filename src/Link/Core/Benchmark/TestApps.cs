using System.Diagnostics;

namespace Link.Core.Benchmark;

/// <summary>One of the user's own test programs, as kept in <see cref="LinkSettings.TestApps"/>.</summary>
public sealed class UserTestApp
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ExePath { get; set; } = "";
}

/// <summary>A program a test run can start: an official one where it was found, or one of the user's.</summary>
public sealed record TestApp(string Id, string Name, string ExePath, bool IsBenchmark, bool Official, bool Exists);

public static class TestApps
{
    static readonly StringComparison PathCase = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The official programs that were found, then the user's, in the order added.</summary>
    public static IEnumerable<TestApp> Available(LinkSettings s) =>
        OfficialApps.All().Select(a => (a, loc: OfficialApps.Locate(a, s))).Where(x => x.loc.Found)
            .Select(x => new TestApp(x.a.Id, x.a.Name, x.loc.ExePath!, x.a.IsBenchmark, true, true))
            .Concat(s.TestApps.Select(FromUser)).ToList();

    public static TestApp FromUser(UserTestApp u) => new(u.Id, u.Name, u.ExePath, false, false, File.Exists(u.ExePath));

    public static bool IsBenchmarkExe(string path) => OfficialApps.Match(path)?.IsBenchmark == true;

    public static bool IsOfficialExe(LinkSettings s, string path) =>
        OfficialApps.All().Any(a => Same(OfficialApps.Locate(a, s).ExePath, path));

    /// <summary>The description stamped in the file, else its file name.</summary>
    public static string NameFromExe(string path)
    {
        try
        {
            if (File.Exists(path) && FileVersionInfo.GetVersionInfo(path).FileDescription is { Length: > 0 } d) return d;
        }
        catch (Exception) { }
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>Adding a file that is already on the list gives the entry it has.</summary>
    public static TestApp Add(LinkSettings s, string path)
    {
        var full = Path.GetFullPath(path);
        var u = s.TestApps.FirstOrDefault(a => Same(a.ExePath, full));
        if (u is null)
        {
            u = new UserTestApp { Id = "user-" + Guid.NewGuid().ToString("N")[..8], Name = NameFromExe(full), ExePath = full };
            s.TestApps.Add(u);
        }
        return FromUser(u);
    }

    public static bool Remove(LinkSettings s, string id) => s.TestApps.RemoveAll(a => a.Id == id) > 0;

    public static void DropDuplicatesOfOfficial(LinkSettings s) =>
        s.TestApps.RemoveAll(u => IsOfficialExe(s, u.ExePath));

    static bool Same(string? a, string? b) =>
        a is not null && b is not null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), PathCase);
}
