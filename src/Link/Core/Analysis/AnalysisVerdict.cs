namespace Link.Core.Analysis;

/// <summary>A session's overall reading. NeedsData: nothing measurable was captured; NotSupported: a render
/// log came but this machine's runtime carried no frame figures in it.</summary>
public enum AnalysisVerdict
{
    NeedsData,
    NotSupported,
    Healthy,
    Issues,
    Failed,
}
