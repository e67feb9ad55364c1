namespace Link.Core.Plugins;

/// <summary>A Webspace package (a zip of the extension's files) and the version its own manifest gives.</summary>
public sealed record PluginPackage(string Version, string Path);
