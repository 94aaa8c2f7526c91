/* Stand-in for user32.dll (libuser32.so): the window, hook and clipboard calls the code declares.
 * This machine has no Windows desktop, so there is no foreground window, every window query fails,
 * WinEvent hooks are accepted and never called back, and the clipboard cannot be opened.
 * CharSet.Unicode declarations are exported under their W names, which Mono looks up first. */
#include <pthread.h>
#include <stdlib.h>
#include "win32.h"

typedef void (*WINEVENTPROC)(HWINEVENTHOOK, DWORD, HWND, LONG, LONG, DWORD, DWORD);
typedef BOOL (*WNDENUMPROC)(HWND, LPARAM);

HWND GetForegroundWindow(void)
{
    return NULL;
}

HWND GetAncestor(HWND window, UINT flags)
{
    return NULL;
}

HWND GetParent(HWND window)
{
    return NULL;
}

HWND GetWindow(HWND window, UINT command)
{
    return NULL;
}

DWORD GetWindowThreadProcessId(HWND window, DWORD *processId)
{
    if (processId != NULL)
    {
        *processId = 0;
    }
    return 0;
}

BOOL IsWindow(HWND window)
{
    return FALSE;
}

BOOL IsWindowVisible(HWND window)
{
    return FALSE;
}

BOOL IsIconic(HWND window)
{
    return FALSE;
}

int GetClassNameW(HWND window, WCHAR *className, int capacity)
{
    if (className != NULL && capacity > 0)
    {
        className[0] = 0;
    }
    return 0;
}

BOOL GetGUIThreadInfo(DWORD threadId, void *info)
{
    return FALSE;
}

/* There are no top-level windows to enumerate: the enumeration completes without a callback. */
BOOL EnumWindows(WNDENUMPROC callback, LPARAM parameter)
{
    return TRUE;
}

BOOL GetWindowRect(HWND window, RECT *rect)
{
    if (rect != NULL)
    {
        rect->left = rect->top = rect->right = rect->bottom = 0;
    }
    return FALSE;
}

BOOL GetCursorPos(POINT *point)
{
    if (point != NULL)
    {
        point->x = point->y = 0;
    }
    return FALSE;
}

LRESULT SendMessageW(HWND window, UINT message, WPARAM wParam, LPARAM lParam)
{
    return 0;
}

/* Hooks are kept as live handles so that UnhookWinEvent answers as Windows does; none fires. */
static pthread_mutex_t hooks_lock = PTHREAD_MUTEX_INITIALIZER;
static uintptr_t *live_hooks;
static size_t live_hook_count;
static uintptr_t next_hook = 1;

HWINEVENTHOOK SetWinEventHook(DWORD eventMin, DWORD eventMax, HMODULE module, WINEVENTPROC callback,
    DWORD processId, DWORD threadId, DWORD flags)
{
    if (callback == NULL)
    {
        return NULL;
    }
    pthread_mutex_lock(&hooks_lock);
    uintptr_t *grown = realloc(live_hooks, (live_hook_count + 1) * sizeof *live_hooks);
    uintptr_t hook = 0;
    if (grown != NULL)
    {
        live_hooks = grown;
        hook = next_hook++;
        live_hooks[live_hook_count++] = hook;
    }
    pthread_mutex_unlock(&hooks_lock);
    return (HWINEVENTHOOK)hook;
}

BOOL UnhookWinEvent(HWINEVENTHOOK hook)
{
    BOOL found = FALSE;
    pthread_mutex_lock(&hooks_lock);
    for (size_t i = 0; i < live_hook_count; i++)
    {
        if (live_hooks[i] == (uintptr_t)hook)
        {
            live_hooks[i] = live_hooks[--live_hook_count];
            found = TRUE;
            break;
        }
    }
    pthread_mutex_unlock(&hooks_lock);
    return found;
}

BOOL OpenClipboard(HWND newOwner)
{
    return FALSE;
}

BOOL CloseClipboard(void)
{
    return FALSE;
}

BOOL EmptyClipboard(void)
{
    return FALSE;
}

HANDLE SetClipboardData(UINT format, HANDLE memory)
{
    return NULL;
}

UINT RegisterClipboardFormatW(const WCHAR *format)
{
    return 0;
}
