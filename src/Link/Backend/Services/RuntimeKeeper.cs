using System.Runtime.Versioning;
using Link.Core.Logs;
using Link.Core.Runtime;

namespace Link.Backend.Services;

/// <summary>Keeps the brand's XR runtime up and connected while the hub runs: every few seconds it makes sure
/// the runtime is there, unless something else owns the runtime right now (a firmware flash pauses the
/// connection, a recovery is bringing it back, another one-shot runtime operation holds the gate). After the
/// user quits it stands down.</summary>
[SupportedOSPlatform("windows")]
public sealed class RuntimeKeeper : IDisposable
{
    static readonly TimeSpan Every = TimeSpan.FromSeconds(10);
    static readonly TimeSpan EnsureTimeout = TimeSpan.FromSeconds(30);
    readonly HubState _state;
    readonly Timer _timer;
    volatile bool _standingDown;
    int _busy;

    public RuntimeKeeper(HubState state)
    {
        _state = state;
        _timer = new Timer(_ => Keep(), null, TimeSpan.FromSeconds(2), Every);
    }

    void Keep()
    {
        if (_standingDown || RuntimeConnection.Instance.Paused || _state.Recovery?.IsRecovering == true) return;
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var manifest = _state.CheckContext.Runtime.Viture?.ManifestPath;
            if (manifest is null) return;
            // Skipped rather than waited for: the operation holding the gate is itself about the runtime.
            if (!Monitor.TryEnter(_state.RuntimeOperationGate)) return;
            try { RuntimeConnection.Instance.EnsureAsync(manifest, EnsureTimeout).Wait(EnsureTimeout + TimeSpan.FromSeconds(5)); }
            finally { Monitor.Exit(_state.RuntimeOperationGate); }
        }
        catch (Exception ex) { HubLog.Write("keeper", "keeping the runtime up failed: " + ex.GetBaseException().Message); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>The user really quit: the runtime is no longer kept up for the hub.</summary>
    public void OnQuit()
    {
        _standingDown = true;
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        HubLog.Write("keeper", "user quit: standing down");
    }

    public void Dispose() => _timer.Dispose();
}
