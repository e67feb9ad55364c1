namespace Link.Core.Hosts;

/// <summary>Battery and mains state; <paramref name="BatteryPercent"/> is null when unknown.</summary>
public sealed record PowerInfo(bool HasBattery, bool OnAcPower, int? BatteryPercent);
