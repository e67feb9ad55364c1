namespace Link.Core.Feedback;

public enum FeedbackKind { Issue, Suggestion }

/// <summary>How often the reported problem happens, as the form asks it.</summary>
public enum FeedbackFrequency { Always, Often, Sometimes, Once, NotTried }

/// <summary>What the user wrote in the feedback form; <see cref="Attachments"/> are full paths of files that exist.</summary>
public sealed record FeedbackReport(FeedbackKind Kind, string Summary, string Description, string? Steps,
    FeedbackFrequency? Frequency, string? Email, IReadOnlyList<string> Attachments);

/// <summary>What the hub knows about this PC when the report is made; it goes into the package beside the report.</summary>
public sealed record FeedbackContext(string AppVersion, string Language, string? RuntimeVersion, string Os, FeedbackGlasses? Glasses);

/// <summary>The connected glasses: USB product id as 4 hex digits, model name and the firmware the runtime read.</summary>
public sealed record FeedbackGlasses(string PidHex4, string? Model, string? Firmware);
