namespace Link.Core.Hosts;

/// <summary>The PC the hub runs on, as the backend needs to see it: its USB devices and displays (the glasses
/// are both), its power state and hardware, and the system's URL opener. Every service goes through the one
/// instance HubState creates, so the whole backend sees the same machine.</summary>
public interface IDeviceHost
{
    /// <summary>A snapshot of all USB devices Windows knows, present or not (phantom entries carry Present=false).</summary>
    IReadOnlyList<UsbDeviceInfo> GetUsbDevices();

    /// <summary>The displays attached to the desktop, with their current mode and the adapter driving them.</summary>
    IReadOnlyList<DisplayInfo> GetDisplays();

    /// <summary>Hands a URL to the system's default opener (the browser).</summary>
    void OpenUrl(string url);

    /// <summary>Reports USB arrivals and removals, on any thread, until the returned handle is disposed.</summary>
    IDisposable WatchUsb(Action<UsbChange> onChange);

    PowerInfo GetPowerInfo();

    DeviceInfo GetDeviceInfo();
}
