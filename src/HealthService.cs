using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using Link.Core.Glasses;
using Link.Core.Health;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>
/// The health loop:
///   - <b>health.get</b> — the current snapshot (what the page draws on its first frame);
///   - <b>health.refresh</b> — measures again when the user asks for it;
///   - <b>health.changed</b> events — the server pushes them itself on a change,
///     rather than waiting to be polled.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HealthService : IHubService, IDisposable
{
    private readonly HubState _state;
    Timer? _timer;
    HealthSnapshot?                   _last;
    int _pushing;

    public HealthService(HubState state) { _state = state; }

    /// <summary>One health state on the wire.</summary>
    public sealed record HealthStateDto(
        string Code,
        string Level,                  // ok · info · warning · error — the page is coloured by this.
        string Repair,
        DateTime Since,
        IReadOnlyList<string> Args,
        string Short,                  /* Short name of the state, for its first line. */
        string Message,                    /* Full human-readable description, expanded on click. */
        string? Action,                    // A short line on what to do about it, when that is clear.
        bool IsProblem);                   /* The page colours by this flag. */

    /// <summary>
    /// Level goes out in lower case, so Warning becomes "warning". Repair keeps its enum name
    /// unchanged.
    /// </summary>
    public static HealthStateDto Dto(HealthState s) => new(
        s.Code, s.Level.ToString().ToLowerInvariant(), s.Repair.ToString(),
        s.Since, s.Args, s.Short, s.Message, s.Action, s.IsProblem);

    /// <summary>Everything the page draws in its "Glasses" section, in one snapshot.</summary>
    public sealed record GlassesDto(
        int Vid, int Pid, string? Name, string Driver, int? ErrorCode,
        // What we know about the glasses: `null` when they are not in our catalogue (except Supported).
        string? ModelName, bool? Supported, string? Note, string? Tracking);

    public sealed record HealthSnapshot(
        HealthStateDto State,                   // The main state: exactly one line, with no duplicate in the status.
        GlassesDto? Glasses,                  /* Glasses: gathered from two places and tied together in one snapshot. */
        bool FirmwareOld,
        bool NoDirectMode, bool DirectMode, bool HeadMounted,
        /* Whether some runtime client (OpenXR/OpenVR) is active. */
        bool SessionActive,
        /* While a warning of the switch to 2D is showing, when the switch happens. */
        DateTime? FallbackTo2dAt,
        /* The panel mode the glasses run in now, so the page can be exact. */
        PanelModeDto? PanelMode,
        IntegratedPortDto? IntegratedPort,
        /* Also no direct mode, but because of the GPU scheduling (HAGS). */
        bool GpuNoDirectMode,
        /* The app whose window is active now; `null` when none is seen. */
        string? ActiveApp,
        // "supported" once direct mode was seen since the start, even when it is off at this moment,
        // so the page does not show it flipping between yes and no.
        string? DirectModeProbe,
        string? Hags);

    /// <summary>The current display mode of the glasses.</summary>
    public sealed record PanelModeDto(int Width, int Height, int Hz);

    /// <summary>The port of the glasses and the discrete GPU.</summary>
    public sealed record IntegratedPortDto(string? Glasses, string? Discrete);

    /// Collects a snapshot of everything the page shows. Health knows the diagnostics, GlassesCatalog knows the model
    /// of the glasses; they are tied together by PID, so one scan and the next give the same answer.
    public HealthSnapshot Snapshot()
    {
        var h = _state.Health;
        var usb = h.Glasses;

        GlassesDto? glasses = null;
        if (usb != null)
        {
            // Looked up by PID in the catalogue. The catalogue is a dictionary of names, not an acceptance gate:
            // unknown glasses still work in 3DOF.
            var model = GlassesCatalog.Lookup(usb.Pid);
            // Glasses stays null when Health reports no USB glasses, so the page gets no glasses
            // block at all.
            glasses = new GlassesDto(usb.Vid, usb.Pid, usb.Name, usb.Driver, usb.ErrorCode,
                model?.Name,
                // `supported` is not «supported» but «supported and allowed here and now».
                //
                // Only an explicit false means no; a missing model or missing knowledge is not a refusal.
                !(model?.Supported == false) && BetaGlassesSupport.Allows(usb.Pid),
                model?.Note,
                model?.Tracking switch
                {
                    /* Hands: glasses with a 6DOF head and our camera hand tracking. This comes from the model, not
			 * from the device: the USB descriptor does not say "camera" for hand tracking. */
                    GlassesTracking.SixDof      => "6dof-hands",
                    GlassesTracking.Rotational3 => "3dof-native",
                    GlassesTracking.Rotational0 => "3dof",
                    /* If the model is not known, we do not claim anything — the line is hidden on the page. */
                    _ => null,
                });
        }
        (int Width, int Height, int Hz)? panelMode = h.PanelMode;
        (string? Glasses, string? Discrete)? integratedPort = h.IntegratedPort;
        return new HealthSnapshot(
            Dto(_state.Recovery?.Present(h.Current) ?? h.Current),   // while a recovery runs, the page sees that rather than the measured state
            glasses,
            h.FirmwareOld, h.NoDirectMode, h.DirectMode, h.HeadMounted,
            h.SessionActive, h.FallbackTo2dAt,
            panelMode is null ? null : new PanelModeDto(panelMode.Value.Width, panelMode.Value.Height, panelMode.Value.Hz),
            integratedPort is null ? null : new IntegratedPortDto(integratedPort.Value.Glasses, integratedPort.Value.Discrete),
            h.GpuNoDirectMode,
            h.ActiveApplicationName,
            h.DirectModeProbe,
            h.HagsAdvice);
    }

    /// <summary>What the page asks for on its first frame.</summary>
    [JsonRpcMethod("health.get")]
    public HealthSnapshot Get() => Snapshot();

    /// <summary>The user asked to scan: measures again and returns the new snapshot,
    /// so the page does not have to follow up with a separate `get`.</summary>
    [JsonRpcMethod("health.refresh")]
    public HealthSnapshot Refresh() { _state.Health.Refresh(); return Snapshot(); }

    /// <summary>The log of transitions, for debugging.</summary>
    [JsonRpcMethod("health.history")]
    public IReadOnlyList<HealthStateDto> History()
        => _state.Health.History().Select(Dto).ToList();
	
    /// <summary>
    /// The runtime clients that now ask the glasses for direct mode; the page uses them to explain
    /// the state it shows.
    /// </summary>
    [JsonRpcMethod("health.clients")]
    public IReadOnlyList<RuntimeClient> Clients() => _state.Health.RuntimeClients();

    /// <summary>
    /// "Switch to 2D", when we have promised it (a warning of the switch is showing).
    /// If we have promised nothing yet, returns `false` and does nothing. Called from the page: it is a
    /// button, pressed by hand.
    /// </summary>
    [JsonRpcMethod("health.requestTo2d")]
    public bool RequestTo2d()
    {
        // Analytics is optional; when no analytics service is set, the request still goes ahead.
        AnalyticsService.Current?.To2dAsked("glasses_page");
        // Health decides whether the switch happens; false means nothing was done.
        return _state.Health.RequestTo2d();
    }

    /// <summary>
    /// Pushes <b>health.changed</b> itself when anything changes, rather than waiting for the page to ask: when the
    /// glasses are unplugged, the screen shows it at once instead of after a click.
    /// </summary>
    public void Start()
    {
        // The push is moved to the thread pool so the code raising Changed never waits on Snapshot
        // or Notify. The Unsafe variant does not carry the raiser's execution context along.
        _state.Health.Changed += OnChanged;

        // A second source of pushes: window activity and runtime clients.
        // Once a second, so that these changes are heard quickly.
        _timer = new Timer(_ => Push(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    void OnChanged(HealthState _) => ThreadPool.UnsafeQueueUserWorkItem(_ => Push(), null);

    void Push()
    {
        // Only one push runs at a time. A timer tick or Changed event that arrives while a push is
        // in progress is dropped, not queued, and the next tick picks up any state it missed.
        if (Interlocked.Exchange(ref _pushing, 1) == 1) return;   // one shot, not the queue
        try
        {
            HealthSnapshot snap;
            // A failed snapshot leaves _last unchanged, so the next tick tries again and compares
            // against the last snapshot that was actually sent.
            try { snap = Snapshot(); } catch { return; }           // inspection must not kill the stream
            // Records compare member by member, but list members such as Args compare by
            // reference. A rebuilt list therefore counts as a change even when its items are
            // equal. The first snapshot after Start is always sent because _last is still null.
            if (_last is not null && _last == snap) return;        // an equal record — it is not an event
            // _last is only written inside the _pushing gate, so two pushes never race on it.
            _last = snap;
            _state.Server.Notify("health.changed", snap);
        }
        finally { Interlocked.Exchange(ref _pushing, 0); }
    }

    /// <summary>
    /// The timer is stopped and the Changed handler added in Start detached, so nothing pushes after Dispose.
    /// </summary>
    public void Dispose()
    {
        _state.Health.Changed -= OnChanged;
        _timer?.Dispose();
    }
}
