namespace Link.Core.Hosts;

/// <summary>A USB device arrived (<paramref name="Arrived"/>) or went away.</summary>
public sealed record UsbChange(int Vid, int Pid, bool Arrived, string InstanceId);
