namespace Link.Core.Feedback;

/// <summary>Something that delivers a feedback package: answers whether it was taken and the server's
/// reference, or throws (a <see cref="FeedbackSendException"/> says why).</summary>
public interface IFeedbackTransport
{
    Task<FeedbackOutcome> SendAsync(FeedbackPackage package, CancellationToken ct);
}

/// <summary>How a submit ended. Not delivered and no <see cref="SendError"/> means kept on this PC: no channel,
/// or the service does not take the hub's reports yet.</summary>
public sealed record FeedbackOutcome(bool Delivered, string? Reference, string? SendError, Exception? Error)
{
    public static FeedbackOutcome Kept { get; } = new(false, null, null, null);
}

/// <summary>Where feedback goes. The hub sets <see cref="Transport"/> once at start (the CMS when this build
/// has keys); without one, reports stay on this PC.</summary>
public static class FeedbackChannel
{
    public static IFeedbackTransport? Transport { get; set; }

    /// <summary>Sends the package. A failed send comes back in the outcome, never as an exception; only a
    /// cancellation by the caller is thrown.</summary>
    public static async Task<FeedbackOutcome> SubmitAsync(FeedbackPackage package, IFeedbackTransport? transport, CancellationToken ct)
    {
        if (transport is null) return FeedbackOutcome.Kept;
        try
        {
            return await transport.SendAsync(package, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            return new FeedbackOutcome(false, null, e.Message, e);
        }
    }
}
