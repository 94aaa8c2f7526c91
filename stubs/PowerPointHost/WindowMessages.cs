// Stand-in for Windows' message queue and hotkeys in PowerPoint's process: stubs/win32's user32 keeps the hotkeys
// the add-in registers and hands each PostMessage to the poster set here, which runs the target window's WndProc on
// the host's UI thread (a C library can't post into Mono's WinForms queue); a key chord pressed in the host's window
// goes first to stubs/win32, which posts WM_HOTKEY to the window that registered it. Without the stand-in's user32
// nothing is posted and every key stays the host's.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PowerPointHost;

internal static class WindowMessages
{
    private static readonly MethodInfo WndProc = typeof(NativeWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>Kept here while stubs/win32 holds it.</summary>
    private static Poster poster;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate bool Poster(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern void StandInSetMessagePoster(Poster poster);

    [DllImport("user32.dll")]
    private static extern bool StandInPressHotKey(uint modifiers, uint virtualKey);

    /// <summary>Messages posted to a window of this process run its WndProc on the UI thread of the given control.</summary>
    internal static void PostThrough(Control uiThread)
    {
        poster = (window, message, wParam, lParam) =>
        {
            var target = NativeWindow.FromHandle(window);
            if (target == null || !uiThread.IsHandleCreated)
            {
                return false;
            }
            uiThread.BeginInvoke(new Action(() => WndProc.Invoke(target, new object[] { Message.Create(window, (int)message, wParam, lParam) })));
            return true;
        };
        try
        {
            StandInSetMessagePoster(poster);
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
        {
            poster = null;
        }
    }

    /// <summary>True when a hotkey holds the chord (MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4) and took the key.</summary>
    internal static bool PressHotKey(Keys keyData)
    {
        uint modifiers = ((keyData & Keys.Alt) != 0 ? 1u : 0) | ((keyData & Keys.Control) != 0 ? 2u : 0) | ((keyData & Keys.Shift) != 0 ? 4u : 0);
        return poster != null && StandInPressHotKey(modifiers, (uint)(keyData & Keys.KeyCode));
    }
}
