/* Stand-in for comctl32.dll (libcomctl32.so), the window subclassing calls the AlvoMex add-in
 * declares. There are no native windows here to subclass, so SetWindowSubclass and
 * RemoveWindowSubclass fail, and DefSubclassProc, reached only from a subclass callback, answers 0. */
#include "win32.h"

typedef LRESULT (*SUBCLASSPROC)(HWND window, UINT message, WPARAM wParam, LPARAM lParam, ULONG_PTR id, ULONG_PTR data);

BOOL SetWindowSubclass(HWND window, SUBCLASSPROC callback, ULONG_PTR id, ULONG_PTR data)
{
    (void)window;
    (void)callback;
    (void)id;
    (void)data;
    return FALSE;
}

BOOL RemoveWindowSubclass(HWND window, SUBCLASSPROC callback, ULONG_PTR id)
{
    (void)window;
    (void)callback;
    (void)id;
    return FALSE;
}

LRESULT DefSubclassProc(HWND window, UINT message, WPARAM wParam, LPARAM lParam)
{
    (void)window;
    (void)message;
    (void)wParam;
    (void)lParam;
    return 0;
}
