namespace Link.Core.Checks;

/// <summary>Lowercased on the wire ("pass", "warn", "fail", "skip").</summary>
public enum CheckStatus { Pass, Warn, Fail, Skip }

/// <summary>How a check came out: a one-line summary and the detail behind it, both localized.</summary>
public sealed record CheckResult(CheckStatus Status, string Summary, string Detail);
