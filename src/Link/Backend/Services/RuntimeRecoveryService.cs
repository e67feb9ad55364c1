using System.Runtime.Versioning;
using Link.Core.Health;
using Link.Core.Logs;
using Link.Core.Runtime;

namespace Link.Backend.Services;

/// <summary>Automatic runtime recovery: when the runtime died under the hub (health "reconnecting"), it does
/// what the developer repair does — stop what is left, bring the runtime back from its manifest, measure again —
/// with growing waits and at most three tries in a row. While it works, the health page shows "recovering"
/// instead of the illness it treats. It never runs during a firmware update or while the connection is paused.</summary>
[SupportedOSPlatform("windows")]
public sealed class RuntimeRecoveryService(HubState state) : IHubService
{
    static readonly TimeSpan[] Waits = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(60)];
    static readonly TimeSpan EnsureTimeout = TimeSpan.FromSeconds(30);
    // A runtime that stayed up this long since the last try starts the count again.
    static readonly TimeSpan Forgive = TimeSpan.FromMinutes(2);

    Timer? _timer;
    volatile bool _recovering;
    volatile HealthState? _shown;
    int _attempts, _checking;
    DateTime _lastTry;

    /// <summary>Read under HubState.RuntimeOperationGate by the firmware update, which refuses while true.</summary>
    public bool IsRecovering => _recovering;

    /// <summary>What the page shows for <paramref name="current"/>: "recovering" while a recovery runs, else null
    /// (the state as measured).</summary>
    public HealthState? Present(HealthState current) => _recovering ? _shown : null;

    public void Start() => _timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

    void Check()
    {
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        try
        {
            var now = DateTime.UtcNow;
            var current = state.Health.Current;
            if (current.Code != "reconnecting")
            {
                if (!_recovering && now - _lastTry > Forgive) _attempts = 0;
                return;
            }
            if (_recovering || _attempts >= Waits.Length) return;
            var wait = Waits[_attempts];
            if (now - current.Since < wait || now - _lastTry < wait) return;
            var manifest = state.CheckContext.Runtime.Viture?.ManifestPath;
            if (manifest is null) return;
            // Another one-shot runtime operation holds the gate: it is about the runtime too, so try later.
            if (!Monitor.TryEnter(state.RuntimeOperationGate)) return;
            try
            {
                if (FirmwareService.Instance?.Busy == true || RuntimeConnection.Instance.Paused) return;
                // "reconnecting" may date from before a start the keeper has just made: measure again, so that a
                // runtime that answers is left alone.
                state.Health.Refresh();
                if (state.Health.Current.Code != "reconnecting") return;
                _attempts++;
                _lastTry = now;
                _shown = HealthState.Make("recovering", HealthLevel.Info, HealthRepair.Automatic, true, false, _attempts.ToString());
                _recovering = true;
            }
            finally { Monitor.Exit(state.RuntimeOperationGate); }
            _ = RecoverAsync(manifest);
        }
        catch (Exception e) { HubLog.Write("recovery", "check failed: " + e.Message); }
        finally { Interlocked.Exchange(ref _checking, 0); }
    }

    async Task RecoverAsync(string manifest)
    {
        HubLog.Write("recovery", $"the runtime stopped unexpectedly: bringing it back (try {_attempts} of {Waits.Length})");
        try
        {
            await RuntimeRestart.StopAsync(state.Host, CancellationToken.None);
            await RuntimeConnection.Instance.EnsureAsync(manifest, EnsureTimeout);
        }
        catch (Exception e) { HubLog.Write("recovery", "recovery failed: " + e.Message); }
        finally
        {
            try { state.Health.Refresh(); } catch { }
            _recovering = false;
            HubLog.Write("recovery", "health after recovery: " + state.Health.Current.Code);
        }
    }

    public void Dispose() => _timer?.Dispose();
}
