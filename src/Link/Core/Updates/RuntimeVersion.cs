namespace Link.Core.Updates;

/// <summary>How a runtime version is shown: its build number (the fourth part) apart, e.g. "1.3.0 (2071)".</summary>
public static class RuntimeVersion
{
    public static string Display(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return "?";
        var parts = version.Trim().Split('.');
        return parts.Length == 4
            ? parts[3] is "0" ? string.Join('.', parts[..3]) : $"{string.Join('.', parts[..3])} ({parts[3]})"
            : version.Trim();
    }
}
