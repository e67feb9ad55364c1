namespace Link.Core.Plugins;

/// <summary>What the browser's profile says about our extension. <see cref="Readable"/> is false when its
/// files could not be read, and then nothing else here can be relied on; <see cref="OtherCopies"/> are the
/// folders of other unpacked copies of the same extension.</summary>
public sealed record BrowserState(bool Readable, bool DeveloperMode, PluginLoad Load, string? RunningVersion,
    IReadOnlyList<string> OtherCopies);
