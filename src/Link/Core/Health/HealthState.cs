using Link.Core.Localization;

namespace Link.Core.Health;

/// <summary>One health state. Immutable: the monitor keeps the same instance while the state lasts, so
/// snapshots of it compare equal. <see cref="Short"/>, <see cref="Message"/> and <see cref="Action"/> are in the
/// language current when the state began (keys <c>health.&lt;code&gt;.short|message|action</c>).</summary>
public sealed record HealthState(string Code, HealthLevel Level, HealthRepair Repair, DateTime Since,
    IReadOnlyList<string> Args, string Short, string Message, string? Action, bool IsProblem)
{
    public static HealthState Make(string code, HealthLevel level, HealthRepair repair, bool problem, bool action = false,
        params string[] args)
        => new(code, level, repair, DateTime.UtcNow, args, L.T($"health.{code}.short"),
            L.F($"health.{code}.message", args), action ? L.T($"health.{code}.action") : null, problem);

    /// <summary>This state with its texts in the current language.</summary>
    public HealthState Localized() => this with
    {
        Short = L.T($"health.{Code}.short"), Message = L.F($"health.{Code}.message", Args.ToArray<object?>()),
        Action = Action is null ? null : L.T($"health.{Code}.action"),
    };

    /// <summary>The same state (code and arguments): the page sees no change.</summary>
    public bool Same(HealthState other) => Code == other.Code && Args.SequenceEqual(other.Args);
}
