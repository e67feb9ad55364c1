namespace Link.Core.Glasses;

/// <summary>A firmware version read from the glasses, and when (local time; null when unknown).</summary>
public sealed record FirmwareReading(string Version, DateTime? ReadAt);
