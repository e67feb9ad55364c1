namespace Link.Core.Plugins;

/// <summary>Whether the browser has our unpacked extension loaded.</summary>
public enum PluginLoad { Missing, Disabled, Loaded }
