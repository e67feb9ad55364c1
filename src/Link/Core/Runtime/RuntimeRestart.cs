using Link.Core.Hosts;
using Link.Core.Logs;

namespace Link.Core.Runtime;

/// <summary>Stops the XR runtime so it lets go of the glasses (firmware updates, repair, a Windows restart).</summary>
public static class RuntimeRestart
{
    static readonly TimeSpan StopWait = TimeSpan.FromSeconds(10);

    /// <summary>Asks the runtime to stop through its tool pipe and waits until it no longer answers. A runtime
    /// that isn't running is already stopped.</summary>
    public static async Task StopAsync(IDeviceHost host, CancellationToken ct)
    {
        if (RuntimeTools.Ask(new System.Text.Json.Nodes.JsonObject { ["cmd"] = "stop" }) is null) return;
        HubLog.Write("runtime", "stopping the runtime");
        var until = DateTime.UtcNow + StopWait;
        while (DateTime.UtcNow < until)
        {
            if (!RuntimeTools.Running(500)) return;
            await Task.Delay(200, ct);
        }
        HubLog.Write("runtime", "the runtime still answers after the stop request");
    }
}
