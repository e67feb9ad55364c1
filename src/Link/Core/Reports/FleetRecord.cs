using Link.Core.Analysis;

namespace Link.Core.Reports;

/// <summary>One session of the local fleet with its analysis.</summary>
public sealed record FleetRecord(string Directory, DateTime? StartedUtc, bool Imported, SessionAnalysis Analysis);
