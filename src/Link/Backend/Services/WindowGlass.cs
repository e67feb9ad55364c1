using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Link.Backend.Services;

/// <summary>Keeps a shell dialog drawn as the active window (title bar and frame), so a dialog that opens over
/// the glasses view does not look greyed out while the view keeps the focus.</summary>
[SupportedOSPlatform("windows")]
public static class WindowGlass
{
    const uint WM_NCACTIVATE = 0x0086;

    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern IntPtr SendMessageW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>False when the handle is no window or the call is not possible here.</summary>
    public static bool KeepActiveLook(IntPtr hwnd)
    {
        try
        {
            if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) return false;
            // wParam TRUE draws the non-client area as active; lParam -1 leaves other windows' frames alone.
            SendMessageW(hwnd, WM_NCACTIVATE, new IntPtr(1), new IntPtr(-1));
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }
}
