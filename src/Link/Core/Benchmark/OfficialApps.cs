using System.Diagnostics;

namespace Link.Core.Benchmark;

/// <summary>A test program the hub ships or installs with the runtime; the user may put another file in its
/// place (an override, kept in settings).</summary>
public sealed record OfficialApp(string Id, string Name, string ExeName, bool IsBenchmark);

/// <summary>Where an official program was found from.</summary>
public enum ProgramSource { Override, Bundled, Installed }

public sealed record ProgramLocation(bool Found, string? ExePath, ProgramSource? Source, string? OverridePath,
    bool OverrideMissing, DateTime? Modified);

public static class OfficialApps
{
    public static OfficialApp Benchmark { get; } = new("benchmark", "Liquid Benchmark", "LiquidBenchmark", true);
    public static OfficialApp TestScene { get; } = new("testscene", "Liquid Test Scene", "LiquidTestScene", false);

    public static IEnumerable<OfficialApp> Known { get; } = [Benchmark, TestScene];

    public static IEnumerable<OfficialApp> All() => Known;

    /// <summary>The override wins when its file is there; a gone override is reported and the default
    /// places are searched instead, so the row still shows a program when one is installed.</summary>
    public static ProgramLocation Locate(OfficialApp app, LinkSettings s)
    {
        var over = s.ProgramOverrides.GetValueOrDefault(app.Id);
        bool overMissing = over is not null && !File.Exists(over);
        if (over is not null && !overMissing) return Found(over, ProgramSource.Override, over, false);

        foreach (var (dir, source) in Places(app))
            foreach (var name in new[] { app.ExeName + ".exe", app.ExeName })
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path)) return Found(path, source, over, overMissing);
            }
        return new(false, null, null, over, overMissing, null);
    }

    static ProgramLocation Found(string path, ProgramSource source, string? over, bool overMissing) =>
        new(true, path, source, over, overMissing, File.GetLastWriteTime(path));

    // Beside the hub (bundled with it), then where the runtime installer puts its tools.
    static IEnumerable<(string, ProgramSource)> Places(OfficialApp app)
    {
        yield return (Path.Combine(AppContext.BaseDirectory, "Tools"), ProgramSource.Bundled);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(pf)) yield return (Path.Combine(pf, "DORVIVIA", app.ExeName), ProgramSource.Installed);
    }

    public static void SetOverride(LinkSettings s, string id, string? path)
    {
        if (path is null) s.ProgramOverrides.Remove(id);
        else s.ProgramOverrides[id] = Path.GetFullPath(path);
    }

    /// <summary>The official program this file can be taken for: by its file name, or by the product name
    /// stamped in it (a renamed copy).</summary>
    public static OfficialApp? Match(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        string? product = null;
        try { if (File.Exists(path)) product = FileVersionInfo.GetVersionInfo(path).ProductName; } catch (Exception) { }
        return Known.FirstOrDefault(a => a.ExeName.Equals(stem, StringComparison.OrdinalIgnoreCase)
                                         || a.Name.Equals(product, StringComparison.OrdinalIgnoreCase));
    }
}
