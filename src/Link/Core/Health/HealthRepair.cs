namespace Link.Core.Health;

/// <summary>Who mends a health state: nobody needs to, the hub does it by itself, or the user must act.</summary>
public enum HealthRepair { None, Automatic, User }
