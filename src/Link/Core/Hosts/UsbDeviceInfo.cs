namespace Link.Core.Hosts;

/// <summary>One USB device node. <paramref name="ErrorCode"/> is the Device Manager problem code, null when the
/// device has none; <paramref name="Driver"/> is the bound driver service ("" when none is installed).</summary>
public sealed record UsbDeviceInfo(int Vid, int Pid, string? Name, string Driver, int? ErrorCode, bool Present, string InstanceId);
