using Link.Core.Logs;
using Link.Core.Monitoring;

namespace Link.Core.Benchmark;

public enum SessionOutcome { Running, Completed, Aborted, Failed }

/// <summary>What a diagnostic run gathered; filled in live by its <see cref="DiagnosticSession"/> and written
/// out by the BundleBuilder. Readers on other threads see whole snapshots of the lists.</summary>
public sealed class SessionRecord
{
    internal SessionRecord(string sessionId, TestPlan plan, string? runtimeVersion, string? manifestPath)
    {
        SessionId = sessionId;
        Plan = plan;
        RuntimeVersion = runtimeVersion;
        ManifestPath = manifestPath;
        StartedUtc = DateTime.UtcNow;
    }

    public string SessionId { get; }
    public TestPlan Plan { get; }
    public string? RuntimeVersion { get; }
    public string? ManifestPath { get; }
    public DateTime StartedUtc { get; internal set; }
    public DateTime? EndedUtc { get; internal set; }
    public SessionOutcome Outcome { get; internal set; } = SessionOutcome.Running;
    public string? FailureMessage { get; internal set; }

    /// <summary>Blocks and runtime events of the lines captured; fed only under the session's lock.</summary>
    public RenderLog RenderLog { get; } = new();

    volatile SessionEvent[] _events = [];
    /// <summary>The runtime's events and the run's own (program started, crashed, restarted), in order.</summary>
    public IReadOnlyList<SessionEvent> Events => _events;
    internal void AddEvent(SessionEvent e) => _events = [.. _events, e];
    public int ProblemCount => _events.Count(e => e.IsProblem);

    /// <summary>How often the followed program got a session with the runtime, and each time it did not.</summary>
    public int SessionStarts { get; internal set; }
    public List<string> SessionFailures { get; } = new();

    /// <summary>The benchmark's result envelopes, as it wrote them (JSON), oldest first.</summary>
    public List<string> Benchmarks { get; } = new();
}
