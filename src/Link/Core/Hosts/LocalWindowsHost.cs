/*
 * Reads the PC's state straight from Windows on each call: USB device nodes with their IDs, names,
 * drivers and problem codes; the displays attached to the desktop with their current mode; power,
 * CPU, GPU and OS build details; and URL opening. The one piece of shared state is the USB watch:
 * the first WatchUsb call takes a baseline snapshot and starts a one-second timer, PollUsb diffs
 * each new snapshot against the last one and fans the differences out to every watcher, and
 * disposing the last handle stops the timer. Registry and power reads fall back to defaults
 * instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Text;
using Link.Core.Logs;
using Microsoft.Win32;

namespace Link.Core.Hosts;

/// <summary>The PC seen through plain Win32: SetupAPI and CfgMgr32 for USB device nodes, EnumDisplayDevicesW /
/// EnumDisplaySettingsW for displays and adapters, ShellExecuteW for URLs, GetSystemPowerStatus for power.
/// Nothing is cached: every call asks Windows again, so a plug or a mode switch shows on the next read.</summary>
public sealed class LocalWindowsHost : IDeviceHost
{
    // ---- USB ---------------------------------------------------------------------------------------------

    public IReadOnlyList<UsbDeviceInfo> GetUsbDevices()
    {
        // An invalid set handle yields this empty list rather than an exception.
        var list = new List<UsbDeviceInfo>();
        // All classes, present or not: a phantom node of the glasses (unplugged, driver still bound) is worth
        // knowing, and Present tells the two apart.
        var set = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_ALLCLASSES);
        if (set == new IntPtr(-1)) return list;
        try
        {
            // cbSize must be set before the first SetupDiEnumDeviceInfo call; the same struct is
            // reused for every index, which the API refills in place.
            var data = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
            // One buffer serves the instance id and every property read; each result is decoded to
            // a string before the next call overwrites it.
            var buf = new byte[2048];
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                // The size argument is in UTF-16 characters, so 2048 bytes allow 1024 characters.
                if (!SetupDiGetDeviceInstanceIdW(set, ref data, buf, buf.Length / 2, out _)) continue;
                var id = Utf16(buf, buf.Length);
                // Nodes whose id has no four-digit VID_ and PID_ pair are left out of the list.
                if (!TryIds(id, out var vid, out var pid)) continue;
                // The friendly name wins; without one the device description is used, and the name
                // stays null if neither is set.
                var name = Property(set, ref data, SPDRP_FRIENDLYNAME, buf) ?? Property(set, ref data, SPDRP_DEVICEDESC, buf);
                var driver = Property(set, ref data, SPDRP_SERVICE, buf) ?? "";
                // CR_NO_SUCH_DEVINST: the node exists in the registry only (not plugged in).
                var cr = CM_Get_DevNode_Status(out var status, out var problem, data.DevInst, 0);
                // Present is true only when the status call succeeds; any other result counts the
                // node as not plugged in.
                bool present = cr == CR_SUCCESS;
                // A problem code is reported only for a present node with DN_HAS_PROBLEM set;
                // otherwise it stays null.
                int? error = present && (status & DN_HAS_PROBLEM) != 0 ? (int)problem : null;
                list.Add(new UsbDeviceInfo(vid, pid, name, driver, error, present, id));
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return list;
    }

    /// <summary>
    /// A property needs more than 2 bytes, more than a lone terminator, to count; a failed read or
    /// empty value gives null.
    /// </summary>
    static string? Property(IntPtr set, ref SP_DEVINFO_DATA data, uint prop, byte[] buf)
        => SetupDiGetDeviceRegistryPropertyW(set, ref data, prop, out _, buf, buf.Length, out var n) && n > 2
            ? Utf16(buf, n) : null;

    static string Utf16(byte[] buf, int bytes)
    {
        // The byte count is clamped to the buffer, and the text is cut at the first NUL.
        var s = Encoding.Unicode.GetString(buf, 0, Math.Min(bytes, buf.Length));
        var z = s.IndexOf('\0');
        return z < 0 ? s : s[..z];
    }

    /// <summary>Reads VID_xxxx and PID_xxxx out of an instance id such as <c>USB\VID_35CA&amp;PID_1101\0001</c>.</summary>
    static bool TryIds(string id, out int vid, out int pid)
    {
        // Both outputs are zeroed first so a false return leaves them at 0.
        vid = pid = 0;
        // The +8 bounds check guarantees four characters after each prefix; for example
        // USB\VID_1234&PID_ABCD\1 gives vid 0x1234 = 4660 and pid 0xABCD = 43981.
        int v = id.IndexOf("VID_", StringComparison.OrdinalIgnoreCase), p = id.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
        return v >= 0 && p >= 0 && v + 8 <= id.Length && p + 8 <= id.Length
            && int.TryParse(id.AsSpan(v + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out vid)
            && int.TryParse(id.AsSpan(p + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out pid);
    }

    // Windows would deliver WM_DEVICECHANGE through a registered notification window; comparing snapshots once
    // a second gives the same arrivals and removals without a message loop of our own.
    readonly object _watchGate = new();
    readonly List<Action<UsbChange>> _watchers = new();
    Timer? _watchTimer;
    /// <summary>
    /// The present devices from the last poll, compared as vendor, product and instance id.
    /// </summary>
    HashSet<(int Vid, int Pid, string Id)> _seen = new();

    public IDisposable WatchUsb(Action<UsbChange> onChange)
    {
        lock (_watchGate)
        {
            if (_watchers.Count == 0)
            {
                // Only the first watcher takes a baseline, so devices already plugged in are never
                // reported as arrivals; the first tick comes a second later.
                _seen = PresentSet();
                _watchTimer = new Timer(_ => PollUsb(), null, 1000, 1000);
            }
            _watchers.Add(onChange);
        }
        return new Unwatch(this, onChange);
    }

    HashSet<(int Vid, int Pid, string Id)> PresentSet()
    {
        // Only present nodes count; a read that throws gives an empty set, so the next good read
        // reports every present device as arrived again.
        try { return GetUsbDevices().Where(d => d.Present).Select(d => (d.Vid, d.Pid, d.InstanceId)).ToHashSet(); }
        catch { return new(); }
    }

    void PollUsb()
    {
        List<UsbChange> changes;
        Action<UsbChange>[] watchers;
        lock (_watchGate)
        {
            // A tick that races with the last Dispose finds no watchers and does nothing.
            if (_watchers.Count == 0) return;
            // The snapshot and diff run under the lock, so two overlapping ticks cannot both diff
            // against the same baseline.
            var now = PresentSet();
            // Arrivals come first, then removals.
            changes = now.Except(_seen).Select(d => new UsbChange(d.Vid, d.Pid, true, d.Id))
                .Concat(_seen.Except(now).Select(d => new UsbChange(d.Vid, d.Pid, false, d.Id))).ToList();
            _seen = now;
            watchers = _watchers.ToArray();
        }
        // Callbacks run outside the lock on the timer's thread; one watcher that throws is logged
        // and the rest still get the change.
        foreach (var c in changes)
            foreach (var w in watchers)
                try { w(c); } catch (Exception e) { HubLog.Write("host", "usb watcher failed: " + e.Message); }
    }

    sealed class Unwatch(LocalWindowsHost host, Action<UsbChange> a) : IDisposable
    {
        public void Dispose()
        {
            lock (host._watchGate)
            {
                // A second Dispose finds nothing to remove and returns; the timer is stopped only
                // when the last watcher leaves.
                if (!host._watchers.Remove(a) || host._watchers.Count > 0) return;
                host._watchTimer?.Dispose();
                host._watchTimer = null;
            }
        }
    }

    // ---- displays ----------------------------------------------------------------------------------------

    public IReadOnlyList<DisplayInfo> GetDisplays()
        => Adapters().Where(a => (a.Dev.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0)
            .Select(a =>
            {
                // dmSize must hold the struct size before EnumDisplaySettingsW fills it.
                var mode = new DEVMODEW { dmSize = (short)Marshal.SizeOf<DEVMODEW>() };
                if (!EnumDisplaySettingsW(a.Dev.DeviceName, ENUM_CURRENT_SETTINGS, ref mode)) return null;
                // The display is named after the adapter's first monitor, or after the adapter's
                // device name when none is listed.
                var name = DisplayDevice(a.Dev.DeviceName, 0, out var mon) ? mon.DeviceString : a.Dev.DeviceName;
                return new DisplayInfo(name, mode.dmPelsWidth, mode.dmPelsHeight, mode.dmDisplayFrequency,
                    string.IsNullOrEmpty(a.Dev.DeviceString) ? null : a.Dev.DeviceString);
            })
            .OfType<DisplayInfo>().ToList();

    static List<(DISPLAY_DEVICEW Dev, uint Index)> Adapters()
    {
        var list = new List<(DISPLAY_DEVICEW, uint)>();
        // Enumeration stops at the first index Windows rejects.
        for (uint i = 0; DisplayDevice(null, i, out var d); i++) list.Add((d, i));
        return list;
    }

    /// <summary>One entry of Windows' display list: adapter <paramref name="index"/> when
    /// <paramref name="device"/> is null, else that adapter's monitor <paramref name="index"/>.</summary>
    internal static bool DisplayDevice(string? device, uint index, out DISPLAY_DEVICEW info)
    {
        info = new DISPLAY_DEVICEW { cb = Marshal.SizeOf<DISPLAY_DEVICEW>() };
        return EnumDisplayDevicesW(device, index, ref info, 0);
    }

    // ---- the rest ----------------------------------------------------------------------------------------

    public void OpenUrl(string url)
    {
        // ShellExecute answers a value above 32 when the opener took the URL.
        var r = ShellExecuteW(IntPtr.Zero, "open", url, null, null, SW_SHOWNORMAL);
        // A failure is only logged; the caller gets no error.
        if (r.ToInt64() <= 32) HubLog.Write("host", $"could not open {url}: ShellExecute {r.ToInt64()}");
    }

    public PowerInfo GetPowerInfo()
    {
        try
        {
            // A failed call reads as mains power with no battery.
            if (!GetSystemPowerStatus(out var s)) return new PowerInfo(false, true, null);
            // BatteryFlag 128 = no system battery, 255 = unknown; 255 percent = unknown.
            bool battery = s.BatteryFlag != 128 && s.BatteryFlag != 255;
            // Any nonzero ACLineStatus counts as on mains, and percent is given only for a battery
            // reporting 0 to 100.
            return new PowerInfo(battery, s.ACLineStatus != 0, battery && s.BatteryLifePercent <= 100 ? s.BatteryLifePercent : null);
        }
        // A PC whose power state can't be read is treated as one on mains without a battery.
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return new PowerInfo(false, true, null); }
    }

    public DeviceInfo GetDeviceInfo()
    {
        // Adapter entries are grouped by description so one card with several outputs is listed
        // once; its driver version comes from the first entry's registry key.
        var gpus = Adapters().GroupBy(a => a.Dev.DeviceString).Where(g => g.Key.Length > 0)
            .Select(g => new GpuInfo(g.Key, DriverVersion(g.First().Dev.DeviceKey))).ToList();
        // The CPU name falls back to the environment variable, then to the process architecture.
        var cpu = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim()
                  ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
                  ?? RuntimeInformation.ProcessArchitecture.ToString();
        // CurrentBuild 12345 and UBR 67 give "12345.67"; without CurrentBuild the build number of
        // Environment.OSVersion is used.
        var build = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild") is { } b
            ? b + (Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR") is { } ubr ? "." + ubr : "")
            : Environment.OSVersion.Version.Build.ToString();
        // Memory is the figure the .NET GC reports as available to it.
        return new DeviceInfo(gpus, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, cpu, build);
    }

    // DeviceKey reads \Registry\Machine\System\CurrentControlSet\Control\Video\{…}\0000; the driver
    // version lives under that key.
    static string? DriverVersion(string deviceKey)
    {
        const string prefix = @"\Registry\Machine\";
        // Only keys under the machine hive are readable here; the prefix is stripped to get an
        // HKLM-relative path.
        return deviceKey.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? Reg(deviceKey[prefix.Length..], "DriverVersion") : null;
    }

    /// <summary>An HKLM value as text; a registry that can't be read (not Windows, no rights) reads as absent.</summary>
    static string? Reg(string key, string value)
    {
        // A missing key or value gives null through the null-conditional chain.
        try { return Registry.LocalMachine.OpenSubKey(key)?.GetValue(value)?.ToString(); }
        catch { return null; }
    }

    // ---- Win32 -------------------------------------------------------------------------------------------

    const uint DIGCF_ALLCLASSES = 0x4, SPDRP_DEVICEDESC = 0x0, SPDRP_SERVICE = 0x4, SPDRP_FRIENDLYNAME = 0xC;
    const uint CR_SUCCESS = 0, DN_HAS_PROBLEM = 0x400;
    const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1, ENUM_CURRENT_SETTINGS = -1, SW_SHOWNORMAL = 1;

    /// <summary>
    /// Sequential layout matches the native SP_DEVINFO_DATA, including the pointer-sized Reserved
    /// field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SP_DEVINFO_DATA { public uint cbSize; public Guid ClassGuid; public uint DevInst; public IntPtr Reserved; }

    /// <summary>
    /// The string fields are fixed-size inline UTF-16 arrays, so the native layout and cb come out
    /// right.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DISPLAY_DEVICEW
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    // Only the members read here; the offsets are DEVMODEW's (220 bytes).
    [StructLayout(LayoutKind.Explicit, Size = 220)]
    struct DEVMODEW
    {
        /// <summary>
        /// Only these offsets are read; the struct's total size of 220 bytes is what dmSize
        /// reports.
        /// </summary>
        [FieldOffset(68)] public short dmSize;
        [FieldOffset(172)] public int dmPelsWidth;
        [FieldOffset(176)] public int dmPelsHeight;
        [FieldOffset(184)] public int dmDisplayFrequency;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SYSTEM_POWER_STATUS
    {
        /// <summary>
        /// Byte fields for AC status, battery flag and percent, read by GetPowerInfo.
        /// </summary>
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    /// <summary>
    /// SetupAPI calls that list and read the USB device nodes GetUsbDevices walks.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string? enumerator, IntPtr hwndParent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref SP_DEVINFO_DATA data);
    [DllImport("setupapi.dll", SetLastError = true)]
    static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref SP_DEVINFO_DATA data, byte[] id, int chars, out int required);
    [DllImport("setupapi.dll", SetLastError = true)]
    static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref SP_DEVINFO_DATA data, uint property, out uint regType, byte[] buffer, int size, out int required);
    [DllImport("setupapi.dll")]
    static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("cfgmgr32.dll")]
    static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevicesW(string? device, uint index, ref DISPLAY_DEVICEW info, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettingsW(string device, int mode, ref DEVMODEW devMode);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr ShellExecuteW(IntPtr hwnd, string? verb, string file, string? parameters, string? dir, int show);
    [DllImport("kernel32.dll")]
    static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);
}
