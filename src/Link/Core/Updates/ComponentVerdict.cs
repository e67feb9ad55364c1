namespace Link.Core.Updates;

/// <summary>What a check decided for a component. A Webspace package that needs a newer other component is
/// "blocked", the runtime's same case "needs other": one verdict, so analytics reports both alike.</summary>
public enum ComponentVerdict
{
    UpToDate,
    Available,
    NeedsOther,
    Blocked = NeedsOther,
}
