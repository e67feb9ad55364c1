namespace Link.Core.Plugins;

/// <summary>An installed browser: its program and the folder holding its profiles ("User Data").</summary>
public sealed record BrowserInfo(BrowserKind Kind, string Exe, string UserDataDir);
