/* Stand-in for user32.dll (libuser32.so), the calls the shell's feature panels declare
 * (SyvaRix.Utilities.Win32): window position, owner and the monitor under a point. There is no
 * Windows desktop here: no window can be moved or owned and no monitor handle exists, so each call
 * answers the way Windows answers when it fails. */
#include "win32.h"

typedef void *HMONITOR;

BOOL SetWindowPos(HWND window, HWND insertAfter, int x, int y, int width, int height, UINT flags)
{
    return FALSE;
}

intptr_t SetWindowLongPtrW(HWND window, int index, intptr_t value)
{
    return 0;
}

HMONITOR MonitorFromPoint(POINT point, DWORD flags)
{
    return NULL;
}
