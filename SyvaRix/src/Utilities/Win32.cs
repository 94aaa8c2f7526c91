/*
 * Win32 calls for three callers. The shell session checks that a presentation host's process is
 * still running and that a window sits under the host's frame. The touch keyboard brings a window
 * forward, moves the cursor, and synthesises clicks, keys and Unicode text through SendInput. The
 * main form sets a window's owner, shows it without activating it, hides it, and reads the DPI of
 * the monitor under a point. Each input helper sends a press and its release together in one
 * SendInput batch. The process and DPI checks catch their expected exceptions and answer false or
 * 96 instead.
 */
using System.Runtime.InteropServices;
using AlvoMex.Presentation;
using AlvoMex.PptAddIn.Native;

namespace SyvaRix.Utilities;

internal static partial class Win32
{
    // Shell session: host process and workspace checks used by SessionApplicationContext.

    /// <summary>
    /// True while the process runs and its executable is one of the host's process names.
    /// </summary>
    internal static bool IsPresentationProcessAlive(int processId, PresentationHostKind hostKind)
    {
        // A non-positive id cannot name a running process, and an unsupported host has no names to
        // match, so both answer false before any process lookup.
        if (processId <= 0 || !PresentationHosts.IsSupported(hostKind))
        {
            return false;
        }

        try
        {
            // GetProcessById throws ArgumentException when no process has the id. HasExited or
            // ProcessName throw InvalidOperationException once the process is gone. Both are
            // caught below as "not alive".
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            // The match ignores case, and ProcessName carries no ".exe" extension, so a host name
            // listed with its extension would never match.
            return !process.HasExited && PresentationHosts.Resolve(hostKind).ProcessNames
                .Any(candidate => string.Equals(candidate, process.ProcessName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// A window whose top-level root is the host's frame window (slide editor, panes and ribbon).
    /// </summary>
    internal static bool IsPresentationShortcutWorkspaceWindow(IntPtr window, PresentationHostKind hostKind)
    {
        // Any window counts, child or top-level, when its root window is the host's frame. A zero
        // handle is refused before GetRootWindow is called.
        return window != IntPtr.Zero && IsPresentationFrameWindow(GetRootWindow(window), hostKind);
    }

    // pptservice: window bounds, activation, cursor and synthetic input for the adaptive touch keyboard.
    private const int SwRestore = 9;
    /// <summary>
    /// These are the INPUT type codes and the mouse and keyboard flag bits that SendInput reads.
    /// Flags combine by OR: KeyEventUnicode | KeyEventKeyUp = 0x0006 is a Unicode key release.
    /// </summary>
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseEventLeftDown = 0x0002;
    private const uint MouseEventLeftUp = 0x0004;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;

    /// <summary>
    /// The fields are in the order of the Win32 RECT that GetWindowRect fills. Right and Bottom are
    /// edges, not sizes: Left 100 and Right 740 give a width of 640.
    /// </summary>
    internal struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetWindowRect(IntPtr window, out WindowRect rect);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorPos(out NativeMethods.POINT point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    internal static Point GetCursorScreenPosition()
    {
        // On failure this gives Point.Empty (0,0), which cannot be told apart from a cursor that
        // really sits at the top-left corner.
        return GetCursorPos(out var point) ? new Point(point.X, point.Y) : Point.Empty;
    }

    internal static bool ActivateWindow(IntPtr window)
    {
        if (window == IntPtr.Zero || !IsWindow(window)) return false;
        // SetForegroundWindow alone does not un-minimize a window, so a minimized window is
        // restored first.
        if (IsWindowMinimized(window)) ShowWindow(window, SwRestore);
        // Windows may refuse to hand the foreground to this process. The call still counts as a
        // success when the window is already in front.
        return SetForegroundWindow(window) || GetForegroundWindow() == window;
    }

    internal static bool ClickLeftMouse()
    {
        // The mouse events carry no coordinates and no move flag, so the click lands wherever the
        // cursor is. Call SetCursorPos first to aim it.
        return Send(MouseInput(MouseEventLeftDown), MouseInput(MouseEventLeftUp));
    }

    internal static bool SendVirtualKey(ushort virtualKey)
    {
        // The scan code stays zero, so only the virtual key identifies the key to the receiving
        // window.
        return Send(KeyInput(virtualKey, 0, 0), KeyInput(virtualKey, 0, KeyEventKeyUp));
    }

    internal static bool SendUnicodeText(string text)
    {
        // Each UTF-16 unit gives a down and an up event, hence the capacity: "ab" sends four
        // inputs. An empty string produces no inputs, and Send then reports false.
        var inputs = new List<NativeMethods.Input>(text.Length * 2);
        foreach (var character in text)
        {
            inputs.Add(KeyInput(0, character, KeyEventUnicode));
            inputs.Add(KeyInput(0, character, KeyEventUnicode | KeyEventKeyUp));
        }
        return Send(inputs.ToArray());
    }

    private static bool Send(params NativeMethods.Input[] inputs)
    {
        // SendInput returns how many events it inserted, and fewer than all counts as failure. The
        // size argument must be the marshalled size of Input, or the call inserts nothing.
        return inputs.Length > 0 && NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.Input>()) == inputs.Length;
    }

    private static NativeMethods.Input MouseInput(uint flags)
    {
        // Type tells SendInput which member of the Data union to read.
        var input = new NativeMethods.Input { Type = InputMouse };
        input.Data.Mouse.Flags = flags;
        return input;
    }

    private static NativeMethods.Input KeyInput(ushort virtualKey, ushort scan, uint flags)
    {
        var input = new NativeMethods.Input { Type = InputKeyboard };
        input.Data.Keyboard.VirtualKey = virtualKey;
        input.Data.Keyboard.ScanCode = scan;
        input.Data.Keyboard.Flags = flags;
        return input;
    }

    // mainform: feature panel owner, placement without activation, hiding and the DPI under a point.
    private const int GwlpHwndParent = -8;
    private const int SwHide = 0;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    private const uint MonitorDefaultToNearest = 2;
    private const int DefaultDpi = 96;

    /// <summary>
    /// With NoMove and NoSize, the zero position and size are ignored. An insertAfter of zero moves
    /// the window to the top of its z-order, and ShowWindow makes it visible, all without taking
    /// activation.
    /// </summary>
    internal static void SetWindowPosNoActivate(IntPtr window) =>
        SetWindowPos(window, IntPtr.Zero, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);

    /// <summary>
    /// On a top-level window, index -8 sets the owner, not a parent. The owned window then stays
    /// above its owner. The previous owner that the call returns is discarded.
    /// </summary>
    internal static void SetWindowOwner(IntPtr window, IntPtr owner) => SetWindowLongPtr(window, GwlpHwndParent, owner);

    internal static void HideWindow(IntPtr window)
    {
        if (window != IntPtr.Zero)
        {
            ShowWindow(window, SwHide);
        }
    }

    internal static int GetEffectiveDpiForPoint(Point point)
    {
        try
        {
            // Nearest-monitor mode maps a point that lies off every screen to the closest monitor,
            // so the handle is normally non-zero.
            var monitor = MonitorFromPoint(new NativeMethods.POINT { X = point.X, Y = point.Y }, MonitorDefaultToNearest);
            // dpiType 0 asks for the effective DPI, and a return of 0 is S_OK. A 150% scale reads
            // 144. A failed call or a zero reading falls back to 96.
            return monitor != IntPtr.Zero && GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 && dpiX > 0 ? (int)dpiX : DefaultDpi;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // GetDpiForMonitor exists only in shcore.dll on Windows 8.1 and later. Where the
            // library or entry point is missing, the first call throws, and the result is 96.
            return DefaultDpi;
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(NativeMethods.POINT point, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);
}
