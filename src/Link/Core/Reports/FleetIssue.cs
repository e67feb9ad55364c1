using Link.Core.Analysis;

namespace Link.Core.Reports;

/// <summary>One issue code across the fleet: its worst severity and the devices that show it.</summary>
public sealed record FleetIssue(string Code, FindingSeverity Severity, IReadOnlyList<FleetDevice> Devices);
