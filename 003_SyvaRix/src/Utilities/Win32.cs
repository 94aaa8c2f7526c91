using System.Runtime.InteropServices;
using AlvoMex.PptAddIn.Native;

namespace SyvaRix.Utilities;

internal static partial class Win32
{
    // pptservice: window bounds, activation, cursor and synthetic input for the adaptive touch keyboard.
    private const int SwRestore = 9;
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseEventLeftDown = 0x0002;
    private const uint MouseEventLeftUp = 0x0004;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;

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
        return GetCursorPos(out var point) ? new Point(point.X, point.Y) : Point.Empty;
    }

    internal static bool ActivateWindow(IntPtr window)
    {
        if (window == IntPtr.Zero || !IsWindow(window)) return false;
        if (IsWindowMinimized(window)) ShowWindow(window, SwRestore);
        return SetForegroundWindow(window) || GetForegroundWindow() == window;
    }

    internal static bool ClickLeftMouse()
    {
        return Send(MouseInput(MouseEventLeftDown), MouseInput(MouseEventLeftUp));
    }

    internal static bool SendVirtualKey(ushort virtualKey)
    {
        return Send(KeyInput(virtualKey, 0, 0), KeyInput(virtualKey, 0, KeyEventKeyUp));
    }

    internal static bool SendUnicodeText(string text)
    {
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
        return inputs.Length > 0 && NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.Input>()) == inputs.Length;
    }

    private static NativeMethods.Input MouseInput(uint flags)
    {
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
}
