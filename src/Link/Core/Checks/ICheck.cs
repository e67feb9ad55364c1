namespace Link.Core.Checks;

/// <summary>One self-check: what it looks at, how it reads now, and what it does to put it right.</summary>
public interface ICheck
{
    string Id { get; }
    string Title { get; }
    /// <summary>The fix button's label; empty where the check has no fix of its own.</summary>
    string FixLabel { get; }
    /// <summary>Shown on the end user's devices page, not only on the diagnostic checks page.</summary>
    bool ForEndUsers { get; }
    Task<CheckResult> RunAsync(CheckContext ctx, CancellationToken ct);
    /// <summary>Applies the fix and answers with the check run again afterwards.</summary>
    Task<CheckResult> FixAsync(CheckContext ctx, CancellationToken ct);
}

/// <summary>A check whose fix is a setting the user makes: the page opens this settings section.</summary>
public interface ISettingsFix
{
    string? SettingsSection { get; }
}
