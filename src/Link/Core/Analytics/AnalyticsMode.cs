namespace Link.Core.Analytics;

/// <summary>Machine-wide switches for usage reports, from the <c>LIQUID_ANALYTICS</c> environment variable:
/// "off" stops all reports whatever the user chose; "internal" marks a staff machine's events.</summary>
public static class AnalyticsMode
{
    /// <summary>The variable's value, or null when it is not set.</summary>
    public static string? Env => Environment.GetEnvironmentVariable("LIQUID_ANALYTICS") is { Length: > 0 } v ? v.Trim() : null;

    public static bool Off => Env?.ToLowerInvariant() is "off" or "0" or "false" or "none";

    public static bool Internal => string.Equals(Env, "internal", StringComparison.OrdinalIgnoreCase);

    public static string BuildKind(bool isDeveloperBuild) => isDeveloperBuild ? "dev" : "release";
}
