/*
 * Turns health-monitor callbacks into events, all under _gate. OnHealth feeds XR activity into the
 * session tracker and reports edges of glasses presence. OnIssue pairs issue_show and issue_end
 * around each shown problem code. OnXrApp and FlushXrAppsGone track third-party XR apps and hold
 * each disappearance for XrAppRejoin before ending its session. GpuPort derives the port label
 * used in the common properties.
 */
using System.Text.Json.Nodes;
using Link.Core.Analytics;
using Link.Core.Glasses;
using Link.Core.Health;
using Link.Core.Logs;

namespace Link.Backend.Services;

/// <summary>Health hooks (glasses connection, issues, third-party XR
/// sessions) and the GPU-port ladder.</summary>
public sealed partial class AnalyticsService
{
    /// <summary>
    /// XR changes are handled before the presence check, so an unchanged glasses state still
    /// updates the tracker; a tracker that opens a session here starts the heartbeat.
    /// </summary>
    void OnHealth()
    {
        try
        {
            var glasses = _state.Health.Glasses;
            var active = _state.Health.SessionActive;
            lock (_gate)
            {
                if (active != _xr)
                {
                    _xr = active;
                    if (_tracker is not null)
                    {
                        var was = _tracker.Id != null;
                        _tracker.Xr(active);
                        if (!was && _tracker.Id != null) StartTimer();
                    }
                }
                var present = glasses is not null;
                // Only a change of presence goes on; repeated callbacks with the same state stop
                // here.
                if (present == _glassesPresent) return;
                _glassesPresent = present;
                if (present)
                {
                    _glassesSince = DateTime.UtcNow;
                    _glassesModel = ModelId(glasses!.Pid);
                    // A model counts as a first connect until it is in the saved GlassesSeen list.
                    var first = !_saved.GlassesSeen.Contains(_glassesModel);
                    var props = new JsonObject { ["model"] = _glassesModel, ["is_first_connect"] = first };
                    if (_state.Health.IntegratedPort.HasValue || _state.Health.NoDiscretePort.HasValue)
                        props["port_kind"] = "integrated";
                    // The model is recorded as seen only when the engine accepted the event, so a
                    // rejected event is retried as first on the next connect.
                    if (_engine.Track("glasses:device_connect", props) && first)
                    {
                        _saved = _saved with { GlassesSeen = [.. _saved.GlassesSeen, _glassesModel] };
                        _saved.Save(StateFile);
                    }
                }
                else if (_glassesModel != null)
                    _engine.Track("glasses:device_disconnect", new JsonObject
                    {
                        ["model"] = _glassesModel,
                        ["connected_s"] = (int)(DateTime.UtcNow - _glassesSince).TotalSeconds,
                    });
            }
        }
        catch (Exception e) { HubLog.Write("analytics", "health hook failed: " + e.Message); }
    }

    /// <summary>
    /// "no-glasses" and "attaching" are not treated as issues. A change from A to B emits issue_end
    /// for A with its duration and then issue_show for B, while a repeated code emits nothing.
    /// </summary>
    void OnIssue(HealthState h)
    {
        try
        {
            lock (_gate)
            {
                var issue = h.IsProblem && h.Code is not ("no-glasses" or "attaching") ? h.Code : null;
                if (issue == _issue) return;
                if (_issue != null)
                    _engine.Track("glasses:issue_end", new JsonObject
                    {
                        ["issue"] = _issue,
                        ["duration_s"] = (int)(DateTime.UtcNow - _issueSince).TotalSeconds,
                    });
                _issue = issue;
                _issueSince = DateTime.UtcNow;
                if (issue != null)
                    _engine.Track("glasses:issue_show", new JsonObject { ["issue"] = issue });
            }
        }
        catch (Exception e) { HubLog.Write("analytics", "issue hook failed: " + e.Message); }
    }

    /// <summary>
    /// Start times queue per app name, so several instances of one app end in FIFO order.
    /// </summary>
    void OnXrApp(HealthMonitor.XrAppEvent e)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            if (e.Connected)
            {
                // A rejoin within XrAppRejoin continues the held session.
                var i = _xrAppGone.FindIndex(g => g.Name == e.AppName);
                // A held disappearance of the same name is taken back: its original start time is
                // re-queued and no second session_start is sent.
                if (i >= 0)
                {
                    Since(e.AppName).Enqueue(_xrAppGone[i].Since);
                    _xrAppGone.RemoveAt(i);
                    return;
                }
                Since(e.AppName).Enqueue(now);
                _engine.Track("xr:session_start", new JsonObject
                    { ["app_kind"] = "third_party", ["app_name"] = e.AppName });
                return;
            }
            // A disconnect with no recorded start uses the current time, giving a zero duration.
            var since = _xrAppSince.TryGetValue(e.AppName, out var queue) && queue.TryDequeue(out var t)
                ? t : now;
            _xrAppGone.Add((e.AppName, since, now, e.EndReason ?? "app"));
            // Created with the first held entry; it ticks every 10 s, so an entry held at 3 s
            // after a timer created at 0 s waits until the 20 s tick.
            _xrAppTimer ??= new Timer(_ => FlushXrAppsGone(), null, XrAppRejoin, XrAppRejoin);
        }
    }

    /// <summary>
    /// Gets or creates the start-time queue for an app name.
    /// </summary>
    Queue<DateTime> Since(string name)
    {
        if (!_xrAppSince.TryGetValue(name, out var queue))
            return _xrAppSince[name] = new Queue<DateTime>();
        return queue;
    }

    /// <summary>
    /// With all set, as on quit, every held entry ends at once. Otherwise only entries held for at
    /// least XrAppRejoin end, each timestamped at its disappearance with duration At minus Since.
    /// </summary>
    void FlushXrAppsGone(bool all = false)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            foreach (var gone in _xrAppGone.Where(g => all || now - g.At >= XrAppRejoin).ToList())
            {
                _xrAppGone.Remove(gone);
                _engine.Track("xr:session_end", new JsonObject
                {
                    ["app_kind"] = "third_party",
                    ["app_name"] = gone.Name,
                    ["duration_s"] = (int)(gone.At - gone.Since).TotalSeconds,
                    ["end_reason"] = gone.Reason,
                }, at: gone.At);
            }
            // The timer is released once nothing is held, and OnXrApp recreates it on the next
            // disappearance.
            if (_xrAppGone.Count == 0)
            {
                _xrAppTimer?.Dispose();
                _xrAppTimer = null;
            }
        }
    }

    /// <summary>How the glasses' GPU is reached: an integrated port
    /// from the health monitor (same or cross GPU when known), else
    /// the environment snapshot's view of the glasses' adapter.</summary>
    static string GpuPort(HealthMonitor health, EnvSnapshot? env)
    {
        // Port facts from the health monitor win over the snapshot; CrossGpu null, true and false
        // give three distinct integrated labels.
        if (health.NoDiscretePort != null) return "igpu_no_dgpu_port";
        if (health.IntegratedPort != null)
        {
            var cross = health.CrossGpu;
            return cross == null ? "igpu"
                : cross == true ? "igpu_cross_gpu" : "igpu_same_gpu";
        }
        // From the snapshot: false gives "discrete", true with two or more hardware GPUs gives
        // "igpu", true with fewer gives "igpu_only", and null gives "unknown".
        var hw = env?.GlassesIntegrated;
        return hw == null ? "unknown"
            : !hw.Value ? "discrete"
            : (env?.HardwareGpus ?? 0) >= 2 ? "igpu" : "igpu_only";
    }

    static string ChannelOrNone(string? channel) => channel ?? "none";
}
