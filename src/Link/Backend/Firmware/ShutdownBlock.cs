using System.Runtime.InteropServices;
using Link.Core.Logs;

namespace Link.Backend.Firmware;

/// Holds a "shutting down" block open while a firmware image is being written,
/// until Dispose(). Writing a firmware image over USB takes long enough that an
/// interrupted logoff or reboot would cut it off. The window procedure answers
/// WM_QUERYENDSESSION with zero instead of handing it to DefWindowProcW(), and
/// ShutdownBlockReasonCreate() tells the user why.
///
/// A windowless process isn't allowed to ask this at all, ERROR_INVALID_WINDOW_HANDLE
/// (1404), so the message window isn't optional. The window is created without
/// WS_VISIBLE, so nothing is ever drawn.
internal sealed class ShutdownBlock : IDisposable
{
    /// <summary>
    /// Sent by Windows to every top-level window before logoff or shutdown; a zero reply asks it to
    /// wait.
    /// </summary>
    private const uint WM_QUERYENDSESSION = 0x0011;
    private const uint WM_CLOSE = 0x0010;

    private readonly Thread _thread;
    /// <summary>
    /// Set in Run()'s finally, so the constructor's wait also ends when the window could not be
    /// made.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    private nint _hwnd;
    // The delegate has to stay rooted for as long as the class names it, or the
    // GC moves or frees it while Windows still calls into it.
    private static WndProc s_proc = null!;

    private ShutdownBlock(string reason)
    {
        // The window has to live on this thread, because GetMessageW only pulls messages for
        // windows of the calling thread. IsBackground keeps it from holding the process open.
        _thread = new Thread(() => Run(reason)) { IsBackground = true, Name = "firmware-shutdown-block" };
        _thread.Start();
        // Wait for the window to exist so Dispose() can find it. Two seconds at most.
        _ready.Wait(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Failures inside Run() are caught on the worker thread, so Noop only covers the constructor
    /// itself throwing.
    /// </summary>
    public static IDisposable Start(string reason)
    {
        try { return new ShutdownBlock(reason); }
        catch { return new Noop(); }   // never let this take down the host
    }

    private void Run(string reason)
    {
        try
        {
            s_proc ??= (hwnd, msg, wParam, lParam) =>
                msg == WM_QUERYENDSESSION // keep Windows waiting until Dispose()
                    ? IntPtr.Zero
                    : DefWindowProcW(hwnd, msg, wParam, lParam);

            var wc = new WNDCLASSEXW
            {
                cbSize       = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc  = Marshal.GetFunctionPointerForDelegate(s_proc),
                hInstance    = GetModuleHandleW(null),
                lpszClassName = "DorviviaLiquidFirmwareShutdownBlock",
            };
            // A zero atom is not treated as fatal: a class that an earlier instance already
            // registered still lets CreateWindowExW succeed.
            ushort atom = RegisterClassExW(ref wc);
            // Read right after the call, before any other call can overwrite the last error.
            int regErr = Marshal.GetLastWin32Error();

            // A top-level window with no parent, not a message-only one, because message-only
            // windows don't receive broadcasts such as WM_QUERYENDSESSION.
            _hwnd = CreateWindowExW(0, wc.lpszClassName, "DORVIVIA Liquid firmware update",
                                    0 /*WS_VISIBLE off*/,
                                    0, 0, 0, 0,
                                    IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
            int createErr = Marshal.GetLastWin32Error();

            bool blocked = _hwnd != IntPtr.Zero && ShutdownBlockReasonCreate(_hwnd, reason);
            HubLog.Write("firmware", _hwnd != IntPtr.Zero
                                            ? $"shutdown blocked while writing (reason set: {blocked})"
                                            : $"could not block shutdown: RegisterClassEx {atom} ({regErr}), CreateWindowEx ({createErr})");
        }
        catch (Exception e)
        {
            // A zero handle makes Dispose() skip posting and this thread skip the message loop.
            _hwnd = IntPtr.Zero;
            HubLog.Write("firmware", $"could not block shutdown: {e.Message}");
        }
        finally { _ready.Set(); }

        if (_hwnd == IntPtr.Zero) return;

        // GetMessageW returns -1 on error and 0 on WM_QUIT; got > 0 stops on both. A zero hwnd
        // takes messages for every window on this thread.
        while (GetMessageW(out var msg, IntPtr.Zero, 0, 0) is var got && got > 0)
        {
            // The WM_CLOSE from Dispose() is caught before dispatch so the cleanup below runs
            // here, in order.
            if (msg.message == WM_CLOSE && msg.hwnd == _hwnd) break;
            TranslateMessage(ref msg);
            DispatchMessageW(ref msg);
        }

        // The block reason is tied to the handle, so it goes before the window does.
        ShutdownBlockReasonDestroy(_hwnd);
        DestroyWindow(_hwnd);
    }

    public void Dispose()
    {
        // Posted, not sent, because the window belongs to the worker thread. The join is capped at
        // two seconds. A window still being made when the constructor stopped waiting is waited
        // for first, so it is closed too.
        _ready.Wait();
        if (_hwnd != IntPtr.Zero) PostMessageW(_hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        _thread.Join(TimeSpan.FromSeconds(2));
    }

    private sealed class Noop : IDisposable { public void Dispose() { } }

    // ── P/Invoke ────────────────────────────────────────────────
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEXW
    {
        /// <summary>
        /// Field order and types follow WNDCLASSEXW exactly; cbSize is taken from the marshaled
        /// size.
        /// </summary>
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int ptX, ptY; }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style,
                                               int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);
    /// <summary>
    /// int, not bool, because -1 (error) has to stay apart from 0 (WM_QUIT).
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref MSG msg);
    [DllImport("user32.dll")] private static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool ShutdownBlockReasonCreate(nint hwnd, string reason);
    [DllImport("user32.dll")] private static extern bool ShutdownBlockReasonDestroy(nint hwnd);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
}
