namespace Link.Core.Reports;

/// <summary>One row of the session archive: what session.json says plus the figures of the session's
/// analysis (0 where it has none).</summary>
public sealed record SessionListEntry(
    string Directory,
    string Id,
    DateTime? StartedUtc,
    string PlanName,
    string? GlassesModel,
    string Outcome,
    double AppFpsAvg,
    int Problems,
    double RenderLogSeconds,
    bool Imported,
    string? ZipPath)
{
    public DateTime? StartedLocal => StartedUtc?.ToLocalTime();
}
