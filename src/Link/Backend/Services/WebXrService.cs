using System.Runtime.Versioning;

namespace Link.Backend.Services;

/// <summary>The WebXR side of the hub. The shell asks the program itself which adapter a browser's WebXR runs on
/// (the one-shot <c>--xr-adapter</c> and <c>--xr-adapter-list</c> command lines) and the Webspace plugin is served
/// by <see cref="PluginsService"/>; nothing calls this service yet, so it holds no state of its own.</summary>
[SupportedOSPlatform("windows")]
public sealed class WebXrService
{
    public WebXrService(HubState state) { }
}
