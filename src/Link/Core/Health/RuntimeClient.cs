namespace Link.Core.Health;

/// <summary>An app connected to the XR runtime: its name, API (openxr/openvr), process, and whether it holds the
/// runtime's foreground session.</summary>
public sealed record RuntimeClient(string Name, string Api, int Pid, bool Foreground);
