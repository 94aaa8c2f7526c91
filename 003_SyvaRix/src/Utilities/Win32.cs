using System.Runtime.InteropServices;

namespace SyvaRix.Utilities;

internal static partial class Win32
{
    // Feature panels and MainForm: window owner, activation, visibility, cursor and DPI.
    private const int GwlpHwndParent = -8;
    private const int SwHide = 0;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    private const uint MonitorDefaultToNearest = 2;
    private const int DefaultDpi = 96;

    internal static bool ActivateWindow(IntPtr window) => window != IntPtr.Zero && SetForegroundWindow(window);

    internal static void SetWindowPosNoActivate(IntPtr window) =>
        SetWindowPos(window, IntPtr.Zero, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);

    internal static void SetWindowOwner(IntPtr window, IntPtr owner) => SetWindowLongPtr(window, GwlpHwndParent, owner);

    internal static void HideWindow(IntPtr window)
    {
        if (window != IntPtr.Zero)
        {
            ShowWindow(window, SwHide);
        }
    }

    internal static Point GetCursorScreenPosition() => GetCursorPos(out var point) ? new Point(point.X, point.Y) : Cursor.Position;

    internal static int GetEffectiveDpiForPoint(Point point)
    {
        try
        {
            var monitor = MonitorFromPoint(new NativePoint { X = point.X, Y = point.Y }, MonitorDefaultToNearest);
            return monitor != IntPtr.Zero && GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 && dpiX > 0 ? (int)dpiX : DefaultDpi;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return DefaultDpi;
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
