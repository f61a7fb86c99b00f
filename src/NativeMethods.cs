/*
 * Declares the Win32 calls behind the windows and the gamma control: DPI awareness, primary
 * monitor bounds, window moves, styles and z-order, device contexts and gamma ramps. The structs
 * use sequential layout, so they marshal field by field in the order the native calls expect. The
 * constants carry the Win32 values that callers pass as flags and indices. GetPrimaryMonitorRect
 * is the one helper with a body.
 */
using System;
using System.Runtime.InteropServices;

namespace IxdaVia;

/// <summary>
/// user32 and gdi32 declarations used by the windows and the gamma controller.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Like HWND_TOPMOST, this is a handle-typed pseudo value, not a real handle; it is passed to
    /// SetProcessDpiAwarenessContext.
    /// </summary>
    public static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);
    public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    /// <summary>
    /// Index for GetWindowLong and SetWindowLong that selects the extended styles, to which the
    /// WS_EX flags belong.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const uint WS_EX_TRANSPARENT = 0x00000020;
    public const uint WS_EX_TOOLWINDOW = 0x00000080;
    public const uint WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// SWP flags combine by OR; with NOSIZE and NOMOVE, SetWindowPos changes only the z-order and
    /// ignores x, y, cx and cy.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        /// <summary>
        /// Must hold the struct's own size before GetMonitorInfo is called, as
        /// GetPrimaryMonitorRect sets it.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GammaRamp
    {
        /// <summary>
        /// Each channel is marshalled inline as 256 entries, so a ramp's arrays must be allocated
        /// at that length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Red;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Green;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Blue;
    }

    [DllImport("user32.dll")]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    /// <summary>Bounds of the primary monitor in physical pixels.</summary>
    public static RECT GetPrimaryMonitorRect()
    {
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // The point (0,0) lies on the primary monitor, and MONITOR_DEFAULTTOPRIMARY falls back to
        // that monitor in any case.
        GetMonitorInfo(MonitorFromPoint(new POINT(), MONITOR_DEFAULTTOPRIMARY), ref info);
        return info.rcMonitor;
    }

    [DllImport("user32.dll")]
    public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr hObject);

    [DllImport("user32.dll")]
    public static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

    [DllImport("gdi32.dll")]
    public static extern bool GetDeviceGammaRamp(IntPtr hdc, out GammaRamp ramp);

    [DllImport("gdi32.dll")]
    public static extern bool SetDeviceGammaRamp(IntPtr hdc, ref GammaRamp ramp);

    [DllImport("user32.dll")]
    public static extern uint GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll")]
    public static extern uint SetWindowLong(IntPtr hWnd, int index, uint newLong);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
}
