using Link.Core.Logs;

namespace Link.Core.Monitoring;

/// <summary>One moment of a live capture, safe to read while the capture goes on: the lists are copies.
/// Blocks counts only blocks with frames, so an app-less stretch still reads as "no frames".</summary>
public sealed record LiveSnapshot(
    DateTime StartedUtc,
    int Blocks,
    IReadOnlyList<RenderLogBlock> BlocksSoFar,
    IReadOnlyList<SessionEvent> Events,
    bool? RenderLogEnabled,
    SessionKpis Kpis,
    LiveDevices? Devices);

/// <summary>What the capture knows of the glasses' display: the refresh rate the runtime drives it at.</summary>
public sealed record LiveDevices(double? DisplayHz, bool? DirectMode);

/// <summary>Where a saved capture went: its session folder and the zip beside it.</summary>
public sealed record CaptureSaved(string Directory, string ZipPath);
