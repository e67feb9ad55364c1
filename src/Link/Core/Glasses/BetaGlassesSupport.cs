namespace Link.Core.Glasses;

/// <summary>Models still in beta are supported only where beta features are allowed: in a developer build, or
/// when the user turned on experimental features. Other models are always allowed.</summary>
public static class BetaGlassesSupport
{
    static (DateTime At, bool On) s_cached;

    public static bool Allows(int pid)
    {
        if (GlassesCatalog.Lookup(pid) is not { Beta: true }) return true;
        if (LinkPaths.IsDeveloperBuild) return true;
        // The page asks every second; the settings file is read again at most every 5 s.
        var c = s_cached;
        if (DateTime.UtcNow - c.At > TimeSpan.FromSeconds(5))
            s_cached = c = (DateTime.UtcNow, LinkSettings.Load().ExperimentalFeatures);
        return c.On;
    }
}
