/*
 * Declares the native gfu calls and the structs they exchange, all with the C calling convention.
 * A caller creates a handle for a product id, queries device info, starts a transfer from an array
 * of File entries, then polls status, cancels or waits on that handle before releasing it with
 * gfu_destroy. Version, log level and log hook calls take no handle.
 */
using System.Runtime.InteropServices;

namespace Link.Backend.Firmware;

/// P/Invoke surface for gfu.dll. The layouts here have to match the C side
/// exactly. Enums go over as int.
internal static class GfuNative
{
    /// <summary>
    /// A bare name with no extension lets the runtime probe for the platform's file name, such as
    /// gfu.dll on Windows.
    /// </summary>
    private const string Lib = "gfu";

    /// <summary>
    /// Int-returning calls below yield a gfu status code, and zero means success.
    /// </summary>
    public const int Success = 0; // GFU_SUCCESS

    // gfu_phase_t
    public const int PhaseTransfer   = 4;
    public const int PhaseVerify     = 5;
    public const int PhasePeripheral = 8;
    public const int PhaseDone       = 9;
    public const int PhaseFailed     = 10;
    public const int PhaseCancelled  = 11;

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gfu_get_version();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gfu_set_log_level(int level); // gfu_log_level_t

    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceInfo
    {
        public int ProductId;
        public int Mode; // gfu_mode_t

        /// <summary>
        /// ByValTStr embeds a fixed inline buffer, one byte per character under the default ANSI
        /// char set, so the struct is 4 + 4 + 32 + 64 + 32 = 136 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string BootVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string AppVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string PeripheralVersion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct File
    {
        /// <summary>
        /// Name and Data are raw pointers, so only the address is marshalled, and the memory behind
        /// them must stay valid while the native side reads it.
        /// </summary>
        public nint Name;
        public nint Data;
        public uint Length;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Status
    {
        public int Phase;           // gfu_phase_t
        public int PhasePercent;    // 0..100
        public int OverallPercent;  // 0..100
        public int Error;           // gfu_status_t
        public int FailedPhase;     // gfu_phase_t
        public int DeviceStatus;
        public int RequestProductId;
    }

    // Kept alive by the caller for as long as gfu is alive.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogHook(int level, nint tag, nint message);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gfu_set_log_hook(LogHook? hook);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gfu_set_allow_test_firmware(nint handle, int allow);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gfu_create(int productId, out nint handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gfu_destroy(nint handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gfu_query_device_info(nint handle, out DeviceInfo info);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gfu_start_files(nint handle, [In] File[] files, int count, nint callback, nint userData);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gfu_get_status(nint handle, out Status status);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gfu_cancel(nint handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gfu_wait(nint handle, int timeoutMs);
}
