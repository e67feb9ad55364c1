/*
 * Drives the session heartbeat and keeps a snapshot of the open session on disk, so a run that
 * dies without quitting can be closed on the next start. OnTick re-reads XR activity, ticks the
 * tracker and writes the snapshot on every second tick; file errors are swallowed, as the snapshot
 * is best-effort.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Link.Core;
using Link.Core.Analytics;
using Link.Core.Glasses;
using Link.Core.Health;
using Link.Core.Hosts;
using Link.Core.Logs;
using Link.Core.Updates;
using Microsoft.Win32;

namespace Link.Backend.Services;

/// <summary>The session heartbeat and the open-session snapshot on
/// disk.</summary>
public sealed partial class AnalyticsService
{
    /// <summary>
    /// The ??= keeps one timer; the first tick lands one TickEvery (30 s) after start.
    /// </summary>
    void StartTimer()
        => _timer ??= new Timer(_ => OnTick(), null, TickEvery, TickEvery);

    void StopTimer()
    {
        _timer?.Dispose();
        _timer = null;
    }

    void OnTick()
    {
        try
        {
            var active = _state.Health.SessionActive;
            lock (_gate)
            {
                // The timer stops itself once tracking is off or the tracker closes its session,
                // so no snapshot outlives its session.
                if (_tracker is null) { StopTimer(); return; }
                _xr = active;
                _tracker.Xr(active);
                _tracker.Tick();
                if (_tracker.Id == null) { StopTimer(); return; }
                // Every other tick persists the open session.
                if (++_ticks % 2 == 0 && _tracker.Snapshot() is { } snapshot)
                    WriteOpenSession(snapshot.ToJsonString());
            }
        }
        catch (Exception e) { HubLog.Write("analytics", "tick failed: " + e.Message); }
    }

    /// <summary>
    /// An unreadable file counts as no snapshot.
    /// </summary>
    static string? ReadOpenSession()
    {
        try { return File.Exists(OpenSessionFile) ? File.ReadAllText(OpenSessionFile) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Write failures are dropped; the next even tick tries again.
    /// </summary>
    static void WriteOpenSession(string json)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(OpenSessionFile, json);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static void DeleteOpenSession()
    {
        try { File.Delete(OpenSessionFile); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
