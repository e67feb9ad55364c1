namespace Link.Core.Privacy;

/// <summary>The user's consent to share diagnostic data (logs with feedback, tray exports). Consent given to
/// an older version of the text no longer counts.</summary>
public static class Consent
{
    public const int CurrentVersion = 4;

    public static bool IsAccepted(LinkSettings s) => s.ConsentVersion >= CurrentVersion && s.ConsentAcceptedUtc is not null;

    public static void Accept(LinkSettings s)
    {
        s.ConsentVersion = CurrentVersion;
        s.ConsentAcceptedUtc = DateTime.UtcNow;
    }

    public static void Withdraw(LinkSettings s)
    {
        s.ConsentVersion = 0;
        s.ConsentAcceptedUtc = null;
    }
}
