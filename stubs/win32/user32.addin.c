/* Stand-in for user32.dll (libuser32.so), the calls only the AlvoMex add-in declares
 * (AlvoMex.PptAddIn.Native.NativeMethods): window text, posted messages, hotkeys, input replay,
 * the thread mouse hook and child-window enumeration. There is no Windows desktop here: no window
 * has text or children and no input is injected, so those calls answer the way Windows answers
 * when they fail. Hotkeys and posted messages are Windows' part in the process that loads the
 * stand-in: RegisterHotKey keeps each registration (window, id, modifiers, key, calling thread;
 * a chord another registration holds is refused), UnregisterHotKey removes it from that thread,
 * and PostMessage hands the message to the poster the program set with StandInSetMessagePoster,
 * which delivers it to the window's own message loop (stubs/PowerPointHost; without one nothing can
 * be posted). The program's window asks StandInPressHotKey about each key chord pressed in it, as
 * Windows checks the hotkeys before a window sees the key: a registered chord is posted to its
 * window as WM_HOTKEY. A mouse hook is accepted, as the WinEvent hooks are, and never called: no
 * input reaches it. */
#include <pthread.h>
#include <stdlib.h>
#include "desktop.h"

#define WM_HOTKEY 0x0312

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

typedef BOOL (*MESSAGEPOSTER)(HWND window, UINT message, WPARAM wParam, LPARAM lParam);

typedef struct
{
    HWND window;
    int id;
    UINT modifiers;
    UINT virtualKey;
    DWORD thread;
} hotkey;

DWORD GetCurrentThreadId(void);

static pthread_mutex_t hotkeys_lock = PTHREAD_MUTEX_INITIALIZER;
static hotkey *hotkeys;
static size_t hotkey_count;
static MESSAGEPOSTER poster;

void StandInSetMessagePoster(MESSAGEPOSTER callback)
{
    poster = callback;
}

BOOL PostMessage(HWND window, UINT message, WPARAM wParam, LPARAM lParam)
{
    MESSAGEPOSTER post = poster;
    return post != NULL && post(window, message, wParam, lParam);
}

/* The registration holding the chord; the caller holds hotkeys_lock. */
static hotkey *find_chord(UINT modifiers, UINT virtualKey)
{
    for (size_t i = 0; i < hotkey_count; i++)
    {
        if (hotkeys[i].modifiers == modifiers && hotkeys[i].virtualKey == virtualKey)
        {
            return &hotkeys[i];
        }
    }
    return NULL;
}

BOOL RegisterHotKey(HWND window, int id, UINT modifiers, UINT virtualKey)
{
    pthread_mutex_lock(&hotkeys_lock);
    hotkey *grown = find_chord(modifiers, virtualKey) != NULL ? NULL : realloc(hotkeys, (hotkey_count + 1) * sizeof *hotkeys);
    if (grown != NULL)
    {
        hotkeys = grown;
        hotkeys[hotkey_count++] = (hotkey){ window, id, modifiers, virtualKey, GetCurrentThreadId() };
    }
    pthread_mutex_unlock(&hotkeys_lock);
    return grown != NULL;
}

BOOL UnregisterHotKey(HWND window, int id)
{
    BOOL found = FALSE;
    pthread_mutex_lock(&hotkeys_lock);
    for (size_t i = 0; i < hotkey_count && !found; i++)
    {
        found = hotkeys[i].window == window && hotkeys[i].id == id && hotkeys[i].thread == GetCurrentThreadId();
        if (found)
        {
            hotkeys[i] = hotkeys[--hotkey_count];
        }
    }
    pthread_mutex_unlock(&hotkeys_lock);
    return found;
}

/* Not Windows': a chord pressed in the program's window (modifiers as RegisterHotKey takes them). True when
 * a registration holds it and WM_HOTKEY (wParam the id, lParam the modifiers and, in the high word, the key)
 * was posted to its window, which then takes the key in place of the window it was pressed in. */
BOOL StandInPressHotKey(UINT modifiers, UINT virtualKey)
{
    pthread_mutex_lock(&hotkeys_lock);
    hotkey *held = find_chord(modifiers, virtualKey);
    hotkey found = held != NULL ? *held : (hotkey){ 0 };
    pthread_mutex_unlock(&hotkeys_lock);
    return held != NULL && PostMessage(found.window, WM_HOTKEY, (WPARAM)found.id, (LPARAM)(modifiers | (virtualKey << 16)));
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
