/*
 * The Win32 and DWM calls behind the custom window frame. WindowFrameLayoutNative serves the
 * maximized-inset layout, WindowFrameNative the frame self-test; both read the monitor work area
 * through the same MONITORINFO layout.
 */
using System.Runtime.InteropServices;

namespace WiLauncher;

internal static class WindowFrameLayoutNative
{
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct NativePoint { public int X, Y; }

    /// <summary>MONITORINFO: Size must be set before the call; Work is the work area in pixels.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public int Flags; }

    [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr window, out NativeRect rect);
    [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
    [DllImport("user32.dll")] public static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr window, int flags);
}

internal static class WindowFrameNative
{
    public const int WM_NCHITTEST = 0x84;
    public const int HTCLIENT = 1;
    /// <summary>GetWindowRgn and GetRgnBox return SIMPLEREGION for a single rectangle.</summary>
    public const int SimpleRegion = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public int Flags; }

    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr window);
    [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr window, int flags);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr window, out NativeRect rect);
    [DllImport("user32.dll")] public static extern int GetWindowRgn(IntPtr window, IntPtr region);
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out NativeRect value, int size);
    [DllImport("gdi32.dll")] public static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] public static extern int GetRgnBox(IntPtr region, out NativeRect rect);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr handle);
}
