using System.Diagnostics;
using System.Text.Json.Nodes;
using Link.Core.Health;
using Link.Core.Hosts;
using Link.Core.Runtime;

namespace Link.Core.Checks;

/// <summary>What the checks look at: the PC's devices, the settings, the OpenXR runtimes (read once and
/// kept until <see cref="InvalidateRuntime"/>) and the apps connected to the runtime.</summary>
public sealed class CheckContext
{
    readonly object _gate = new();
    RuntimeSnapshot? _runtime;

    public CheckContext(IDeviceHost host, LinkSettings settings)
    {
        Host = host;
        Settings = settings;
    }

    public IDeviceHost Host { get; }
    public LinkSettings Settings { get; }

    /// <summary>The apps connected to the runtime now; the health monitor's, set by HubState.</summary>
    public Func<IReadOnlyList<RuntimeClient>>? RuntimeClients { get; set; }

    /// <summary>The runtimes as last read; read on first use after an invalidation.</summary>
    public RuntimeSnapshot Runtime
    {
        get { lock (_gate) return _runtime ??= RuntimeSnapshot.Detect(); }
    }

    public void InvalidateRuntime()
    {
        lock (_gate) _runtime = null;
    }

    /// <summary>The hub's own XR page when it is in XR: a runtime client whose program belongs to the hub
    /// (lies in the hub's install folder). Null when none is, or the clients can't be asked.</summary>
    public string? LinkXrPage()
    {
        IReadOnlyList<RuntimeClient> clients;
        try { clients = RuntimeClients?.Invoke() ?? Array.Empty<RuntimeClient>(); }
        catch { return null; }
        var home = HubFolder();
        return clients.FirstOrDefault(c => ProgramOf(c.Pid) is { } p && p.StartsWith(home, StringComparison.OrdinalIgnoreCase))?.Name;
    }

    /// <summary>Ends the hub's own XR by asking the runtime to take the glasses back to 2D, which ends the
    /// XR session of whichever page holds it.</summary>
    public Task EndLinkXrAsync(CancellationToken ct) =>
        Task.Run(() => RuntimeTools.Ask(new JsonObject { ["cmd"] = "to2d" }), ct);

    // The shell, its browser engine and this backend are installed together.
    static string HubFolder() => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory) + Path.DirectorySeparatorChar;

    static string? ProgramOf(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.MainModule?.FileName; }
        catch { return null; }
    }
}
