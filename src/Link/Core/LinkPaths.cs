namespace Link.Core;

/// <summary>Where the hub and the XR runtime keep their files. Everything roots at the user's local
/// application data folder and is worked out on each read, so nothing is cached across a change of user
/// profile (and a test can point the folder elsewhere).</summary>
public static class LinkPaths
{
    static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>The hub's own data folder.</summary>
    public static string LinkDataDir => Path.Combine(LocalData, "DORVIVIA", "Liquid");
    public static string SessionsDir => Path.Combine(LinkDataDir, "Sessions");
    public static string ExportsDir => Path.Combine(LinkDataDir, "Exports");
    public static string FeedbackDir => Path.Combine(LinkDataDir, "Feedback");
    public static string UpdatesDir => Path.Combine(LinkDataDir, "Updates");
    public static string SettingsFile => Path.Combine(LinkDataDir, "settings.json");
    /// <summary>The hub's own log.</summary>
    public static string LinkLog => Path.Combine(LinkDataDir, "Logs", "hub.log");

    /// <summary>The XR runtime's data folder; the runtime writes its dumps and switch files here.</summary>
    public static string XrRuntimeDataDir => Path.Combine(LocalData, "DORVIVIA", "Runtime");
    /// <summary>The XR runtime service's log: render-log blocks, events and frame-dump replies land here.</summary>
    public static string ServiceLog => Path.Combine(XrRuntimeDataDir, "logs", "service.log");

    /// <summary>A developer build carries "-dev" in its informational version.</summary>
    public static bool IsDeveloperBuild { get; } =
        (typeof(LinkPaths).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .FirstOrDefault() as System.Reflection.AssemblyInformationalVersionAttribute)?.InformationalVersion.Contains("-dev") == true;
}
