using System.Diagnostics;
using System.Text.Json.Nodes;
using Link.Core.Logs;

namespace Link.Core.Runtime;

/// <summary>Brings the XR runtime up from its OpenXR manifest and tells when it answers. While paused (the
/// firmware update holds the glasses) nothing starts it.</summary>
public sealed class RuntimeConnection
{
    public static RuntimeConnection Instance { get; } = new();

    readonly SemaphoreSlim _startGate = new(1, 1);
    int _starting;

    public bool Paused { get; private set; }

    /// <summary>A start is under way (the health page shows "starting").</summary>
    public bool Starting => Volatile.Read(ref _starting) > 0;

    public void SetPaused(bool paused)
    {
        if (Paused == paused) return;
        Paused = paused;
        HubLog.Write("runtime", paused ? "runtime connection paused" : "runtime connection resumed");
    }

    /// <summary>Starts the runtime the manifest names (<c>runtime.service_path</c>, relative to the manifest)
    /// unless it already answers, and waits up to <paramref name="timeout"/> for it to answer. Only one start
    /// runs at a time; a second caller waits for the first.</summary>
    public async Task EnsureAsync(string manifestPath, TimeSpan timeout)
    {
        if (Paused || RuntimeTools.Running(500)) return;
        Interlocked.Increment(ref _starting);
        try
        {
            if (!await _startGate.WaitAsync(timeout)) return;
            try
            {
                if (Paused || RuntimeTools.Running(500)) return;
                var service = ServicePath(manifestPath);
                if (service is null) { HubLog.Write("runtime", $"{manifestPath}: no runtime service to start"); return; }
                Start(service);
                var until = DateTime.UtcNow + timeout;
                while (DateTime.UtcNow < until)
                {
                    if (RuntimeTools.Running(500)) { HubLog.Write("runtime", "runtime answers"); return; }
                    await Task.Delay(250);
                }
                HubLog.Write("runtime", $"runtime did not answer within {timeout.TotalSeconds:0} s");
            }
            finally { _startGate.Release(); }
        }
        catch (Exception e) { HubLog.Write("runtime", "could not start the runtime: " + e.Message); }
        finally { Interlocked.Decrement(ref _starting); }
    }

    static string? ServicePath(string manifestPath)
    {
        var manifest = JsonNode.Parse(File.ReadAllText(manifestPath));
        var path = (string?)manifest?["runtime"]?["service_path"];
        if (string.IsNullOrEmpty(path)) return null;
        return Path.GetFullPath(path, Path.GetDirectoryName(Path.GetFullPath(manifestPath))!);
    }

    static void Start(string service)
    {
        // A script service runs under its interpreter. Its output is taken and dropped: inheriting the hub's
        // stdout would put the runtime's text into the shell's JSON-RPC stream.
        var psi = service.EndsWith(".py", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("python3") { ArgumentList = { service } }
            : new ProcessStartInfo(service);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        var p = Process.Start(psi) ?? throw new InvalidOperationException("no process");
        p.StandardInput.Close();
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) HubLog.Write("runtime", e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        HubLog.Write("runtime", $"started {service} (pid {p.Id})");
    }
}
