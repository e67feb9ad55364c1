namespace Link.Core.Hosts;

/// <summary>One display on the desktop: the monitor's name, its current mode and the adapter driving it.</summary>
public sealed record DisplayInfo(string FriendlyName, int Width, int Height, int RefreshHz, string? AdapterName);
