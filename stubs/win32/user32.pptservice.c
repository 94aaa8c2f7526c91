/* Stand-in for user32.dll (libuser32.so), the calls SyvaRix.Utilities.Win32 declares for the
 * adaptive touch keyboard: this machine has no Windows desktop, so no window can be brought to the
 * foreground or restored and the cursor cannot be moved (SendInput stands in user32.addin.c). */
#include "win32.h"

BOOL SetCursorPos(int x, int y)
{
    return FALSE;
}

BOOL SetForegroundWindow(HWND window)
{
    return FALSE;
}

BOOL ShowWindow(HWND window, int command)
{
    return FALSE;
}
