namespace Link.Core.Updates;

/// <summary>The <c>error_code</c> of a failed <c>update:version_check</c>, in the words the install_fail
/// events use.</summary>
public static class UpdateCheckError
{
    public static string Code(Exception e) => e switch
    {
        UpdateIntegrityException or FormatException => "invalid_manifest",
        HttpRequestException { StatusCode: { } code } => $"http_{(int)code}",
        HttpRequestException => "network",
        TimeoutException or TaskCanceledException => "timeout",
        IOException => "io",
        _ => "other",
    };
}
