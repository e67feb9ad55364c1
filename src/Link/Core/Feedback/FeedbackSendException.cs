namespace Link.Core.Feedback;

/// <summary>Why an upload did not go through, so the screen can say it in the user's language.</summary>
public enum FeedbackSendFailure
{
    /// <summary>The server could not be reached or did not answer in time.</summary>
    Network,
    /// <summary>The server said the package is too large (HTTP 413).</summary>
    TooLarge,
    /// <summary>The server refused the package (another 4xx).</summary>
    Rejected,
    /// <summary>The server failed (5xx) or answered something that is not an upload receipt.</summary>
    Server,
}

public sealed class FeedbackSendException(FeedbackSendFailure failure, int? code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public FeedbackSendFailure Failure { get; } = failure;
    /// <summary>The HTTP status, when the server answered.</summary>
    public int? Code { get; } = code;
}
