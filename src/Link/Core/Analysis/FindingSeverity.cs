namespace Link.Core.Analysis;

/// <summary>How much a finding matters. Critical and Warning count as issues; Info is a note.</summary>
public enum FindingSeverity
{
    Info,
    Warning,
    Critical,
}
