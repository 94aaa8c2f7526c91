/* Stand-in for user32.dll (libuser32.so), the calls only the AlvoMex add-in declares
 * (AlvoMex.PptAddIn.Native.NativeMethods): window text, posted messages, hotkeys, input replay,
 * the thread mouse hook and child-window enumeration. There is no Windows desktop here: no window
 * has text or children, no message can be posted, no hotkey registered, no input injected and no
 * hook installed, so each call answers the way Windows answers when it fails. */
#include "win32.h"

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
    (void)callback;
    (void)module;
    (void)threadId;
    return NULL;
}

BOOL UnhookWindowsHookEx(HANDLE hook)
{
    (void)hook;
    return FALSE;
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
