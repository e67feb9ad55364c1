namespace Link.Core.Health;

/// <summary>How bad a health state is; the page colours by it (lowercased on the wire).</summary>
public enum HealthLevel { Ok, Info, Warning, Error }
