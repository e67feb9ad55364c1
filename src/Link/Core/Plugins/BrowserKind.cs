namespace Link.Core.Plugins;

/// <summary>The browsers the Webspace extension is made for.</summary>
public enum BrowserKind { Edge, Chrome }
