using System.Runtime.Versioning;
using Link.Core.Plugins;
using Link.Core.Updates;

namespace Link.Backend.Services;

/// <summary>
/// The installed version of each updatable component, keyed by name. The backend
/// owns the component list (it owns the update machinery); the shell frontend
/// mirrors the names in its rows table. Versions mirror what Update.update checks.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ComponentVersions
{
    /// <summary>
    /// Unknown names return null, the same as a component that reports no installed version.
    /// </summary>
    public static string? Of(string component) => component switch
    {
        "app"      => AppVersion.Current,
        "webspace" => WebspacePlugin.InstalledVersion(),
        "runtime"  => RuntimeUpdates.InstalledVersion(),
        _          => null,
    };
}
