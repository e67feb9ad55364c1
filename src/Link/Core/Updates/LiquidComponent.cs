namespace Link.Core.Updates;

/// <summary>The updatable components (<c>app</c>, <c>runtime</c>, <c>webspace</c>).</summary>
public static class LiquidComponent
{
    /// <summary>Compares two versions of a component. All three number their versions as dotted numbers
    /// (the extension with one to four parts), so one comparison serves.</summary>
    public static int Compare(string component, string? a, string? b) => AppVersion.Compare(a, b);
}
