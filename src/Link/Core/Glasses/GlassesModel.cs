namespace Link.Core.Glasses;

/// <summary>What the catalogue knows about one controller PID. <paramref name="BaseName"/> is the model without
/// the brand (analytics builds its model id from it); <paramref name="MinFirmware"/> is the oldest firmware the
/// hub's runtime works well with (older shows "firmware-old").</summary>
public sealed record GlassesModel(string Name, string BaseName, bool? Supported, string? Note, GlassesTracking? Tracking,
    string? MinFirmware, bool Beta = false, bool BootMode = false);
