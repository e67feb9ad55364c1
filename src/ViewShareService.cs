using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json;
using Link.Backend.Rpc;
using Link.Core.Runtime;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>
/// Backend service for the View on Phone tab. Owns the runtime control for
/// the service's lifetime and polls it every 500 ms, pushing state changes
/// to the UI.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ViewShareService : IHubService, IDisposable
{
    private readonly HubState _state;
    private readonly object _gate = new();
    private readonly ViewShareControl _control = new("Local\\dorvivia-viewshare");
    private Timer? _timer;

    // Owner-approved permission state, mutated by viewShare.setAllow /
    // viewShare.disconnect under _gate.
    private bool _allow;
    private long _pauseUntil; // Environment.TickCount64 deadline for disconnect

    // Latest poll result. Null until the first successful read.
    private ViewShareStatus? _status;

    // Cached IPv4 addresses of the PC, re-enumerated at most every 10 s.
    private string[] _addresses = [];
    private long _addressesAt = long.MinValue;

    // What the UI last saw; push only on change.
    private string _lastJson = "";

    /// <summary>When the current stream started, for the stream duration
    /// telemetry.</summary>
    private DateTime? _streamingSince;

    public ViewShareService(HubState state)
    {
        _state = state;
    }

    public void Start()
    {
        // A due time of 0 runs the first poll at once. Timer callbacks can overlap if a poll takes
        // longer than 500 ms, and _gate is what serializes them.
        _timer = new Timer(_ => Poll(), null, 0, 500);
    }

    // ------------------------------------------------------------------
    // Queries / intents
    // ------------------------------------------------------------------

    [JsonRpcMethod("viewShare.state")]
    public StateDto GetState()
    {
        lock (_gate) return Build();
    }

    [JsonRpcMethod("viewShare.setAllow")]
    public StateDto SetAllow(bool allow)
    {
        bool changed;
        lock (_gate)
        {
            changed = _allow != allow;
            _allow = allow;
            // Granting blesses a fresh pairing: release any disconnect pause
            // so the reconnect that follows is instant.
            _pauseUntil = 0;
        }

        // Outside the lock (no blocking I/O under _gate). Grant AND revoke
        // fire — turning allow OFF mid-stream is exactly the user story the
        // setting exists for.
        if (changed)
            _state.Analytics?.Event("view_on_phone:permission_change",
                new System.Text.Json.Nodes.JsonObject { ["is_allowed"] = allow }, false);

        // The poll runs here as well as on the timer, so the reply already reflects the new
        // permission instead of waiting up to 500 ms. It also pushes viewShare.changed when the
        // state differs.
        Poll();
        lock (_gate) return Build();
    }

    [JsonRpcMethod("viewShare.disconnect")]
    public StateDto Disconnect()
    {
        lock (_gate)
        {
            // Pause auto-feed ~1.5 s so a manual kick is not instantly undone
            // by the phone's 500 ms retry poke. Survives because the service
            // outlives the request.
            _pauseUntil = Environment.TickCount64 + 1500;
        }
        // This poll hands allowNow=false to the runtime right away, so the kick happens within
        // this request rather than at the next tick.
        Poll();
        lock (_gate) return Build();
    }

    // ------------------------------------------------------------------
    // Poll
    // ------------------------------------------------------------------

    private void Poll()
    {
        StateDto dto;
        string json;
        lock (_gate)
        {
            // The pause is checked against the clock on every poll, so permission feeds again by
            // itself once 1500 ms have passed, with no timer of its own. A _pauseUntil of 0 never
            // blocks, because TickCount64 is never negative.
            var allowNow = _allow && Environment.TickCount64 >= _pauseUntil;
            // A failed read sets _status to null rather than keeping the stale value, so Build
            // reports "unavailable" and NoteStreaming sees the stream as ended.
            try { _status = _control.Poll(allowNow); }
            catch { _status = null; } // runtime mid-restart: degrade to Unavailable

            // long.MinValue marks "never enumerated" and is tested first; subtracting it from
            // TickCount64 would overflow instead of forcing the first read.
            if (_addressesAt == long.MinValue || Environment.TickCount64 - _addressesAt > 10_000)
            {
                _addresses = LocalAddresses();
                _addressesAt = Environment.TickCount64;
            }

            dto = Build();

            // Telemetry seam: stream duration spans the Streaming window.
            // Permission changes need no seam here — _allow only ever flips
            // through SetAllow, the single owner-intent door.
            NoteStreaming(allowNow);

            // Poll runs both on the timer thread and inside SetAllow and Disconnect, so the
            // comparison and the push stay under _gate: an older state is never pushed after a newer one.
            json = JsonSerializer.Serialize(dto);
            if (json == _lastJson) return;
            _lastJson = json;
            _state.Server.Notify("viewShare.changed", dto);
        }
    }

    private void NoteStreaming(bool allowNow)
    {
        // A stream counts as started on the first poll that reads Streaming, so duration_s is
        // measured from the poll and can be off by up to one 500 ms tick.
        var streaming = _status?.State == ViewShareState.Streaming;
        if (streaming && _streamingSince is null)
        {
            _streamingSince = DateTime.UtcNow;
            _state.Analytics?.Event("view_on_phone:stream_start", required: false);
        }
        else if (!streaming && _streamingSince is { } since)
        {
            // end_reason: WHICH condition just became false. Else-if chain
            // order matters — a Disconnect during a stream where permission
            // was ALSO revoked reports not_allowed (the user's deeper action).
            _streamingSince = null;
            // Ordered from the owner's deepest action to the shallowest: a revoked permission wins
            // over a pause, and a pause wins over a lost runtime. Reaching "phone_left" means
            // permission was live and a status was read.
            var reason = !_allow ? "not_allowed"
                : !allowNow ? "disconnect"
                : _status is null ? "runtime_gone"
                : "phone_left"; // _status non-null && State != Streaming · the phone closed the socket
            _state.Analytics?.Event("view_on_phone:stream_end", new System.Text.Json.Nodes.JsonObject
            {
                ["duration_s"] = (int)(DateTime.UtcNow - since).TotalSeconds,
                ["end_reason"] = reason,
            }, required: false);
        }
    }

    /// <summary>
    /// Callers hold _gate, because Build reads every mutable field without locking.
    /// </summary>
    private StateDto Build() => new(
        _allow,
        _status is { } s ? s.State.ToString().ToLowerInvariant() : "unavailable",
        _status?.PhoneIp ?? "",
        _status?.Width ?? 0,
        _status?.Height ?? 0,
        Environment.MachineName,
        _addresses);

    private static string[] LocalAddresses()
    {
        try
        {
            // The PHONE connects TO the PC, so the one stat the answer
            // card shows — and the Hub's INFO chip copies — must be an
            // address the phone is ON, not an arbitrary one. A NIC with a
            // default gateway is a real network route, tunnel noise
            // (Cloudflare WARP's CGNAT 100.x) never has one, and ordering by
            // it puts the Wi-Fi/Ethernet address first.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(n => (Props: n.GetIPProperties(), Nic: n))
                .OrderByDescending(x => x.Props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                .SelectMany(x => x.Props.UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254."))
                .Select(a => a.Address.ToString())
                .Distinct()
                .Take(3)
                .ToArray();
        }
        catch
        {
            return [];
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // The timer callback can still be running after the timer is disposed. Taking _gate keeps
        // the control from being disposed in the middle of _control.Poll.
        lock (_gate) _control.Dispose();
    }

    /// <param name="Addresses">IPv4 addresses of the PC the phone can connect to.</param>
    public sealed record StateDto(
        bool Allow,
        string State,
        string PhoneIp,
        uint Width,
        uint Height,
        string PcName,
        IReadOnlyList<string> Addresses);
}
