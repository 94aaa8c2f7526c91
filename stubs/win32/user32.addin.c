/* Stand-in for user32.dll (libuser32.so), the calls only the AlvoMex add-in declares
 * (AlvoMex.PptAddIn.Native.NativeMethods): window text, posted messages, hotkeys, input replay,
 * the thread mouse hook and child-window enumeration. There is no Windows desktop here: no window
 * has text or children, no message can be posted, no hotkey registered and no input injected, so
 * those calls answer the way Windows answers when they fail. A mouse hook is accepted, as the
 * WinEvent hooks are, and never called: no input reaches it. */
#include "desktop.h"

typedef intptr_t (*HOOKPROC)(int code, WPARAM wParam, LPARAM lParam);
typedef BOOL (*CHILDENUMPROC)(HWND window, LPARAM parameter);

int GetWindowTextW(HWND window, WCHAR *text, int maxCount)
{
    (void)window;
    if (text != NULL && maxCount > 0)
    {
        text[0] = 0;
    }
    return 0;
}

BOOL PostMessage(HWND window, UINT message, WPARAM wParam, LPARAM lParam)
{
    (void)window;
    (void)message;
    (void)wParam;
    (void)lParam;
    return FALSE;
}

BOOL RegisterHotKey(HWND window, int id, UINT modifiers, UINT virtualKey)
{
    (void)window;
    (void)id;
    (void)modifiers;
    (void)virtualKey;
    return FALSE;
}

BOOL UnregisterHotKey(HWND window, int id)
{
    (void)window;
    (void)id;
    return FALSE;
}

UINT SendInput(UINT count, void *inputs, int size)
{
    (void)count;
    (void)inputs;
    (void)size;
    return 0;
}

HANDLE SetWindowsHookExW(int hookId, HOOKPROC callback, HMODULE module, DWORD threadId)
{
    (void)hookId;
    (void)module;
    (void)threadId;
    return callback == NULL ? NULL : (HANDLE)hook_add(HOOK_WINDOWS);
}

BOOL UnhookWindowsHookEx(HANDLE hook)
{
    return hook_remove((uintptr_t)hook, HOOK_WINDOWS);
}

LRESULT CallNextHookEx(HANDLE hook, int code, WPARAM wParam, LPARAM lParam)
{
    (void)hook;
    (void)code;
    (void)wParam;
    (void)lParam;
    return 0;
}

BOOL EnumChildWindows(HWND parent, CHILDENUMPROC callback, LPARAM parameter)
{
    (void)parent;
    (void)callback;
    (void)parameter;
    return FALSE;
}
