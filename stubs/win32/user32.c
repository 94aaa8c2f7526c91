/* Stand-in for user32.dll (libuser32.so): the window, hook and clipboard calls the code declares.
 * This machine has no Windows desktop: the windows the stand-in knows are the top-level windows
 * programs announce in the shared folder (desktop.h; stubs/PowerPointHost announces its frame
 * window), and the foreground window is the one of them its program last made active. Window
 * queries are answered from those records while the announcing process lives, and fail for every
 * other window. WinEvent hooks are accepted and never called back. The clipboard is in
 * user32.clipboard.c.
 * CharSet.Unicode declarations are exported under their W names, which Mono looks up first. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <inttypes.h>
#include <limits.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include "desktop.h"

#define GA_ROOT 2
#define GA_ROOTOWNER 3

typedef void (*WINEVENTPROC)(HWINEVENTHOOK, DWORD, HWND, LONG, LONG, DWORD, DWORD);
typedef BOOL (*WNDENUMPROC)(HWND, LPARAM);

typedef struct
{
    DWORD processId;
    DWORD threadId;
    char className[256];
} window_record;

BOOL desktop_path(char *path, size_t size, const char *name, BOOL create_parent)
{
    const char *temp = getenv("TMPDIR");
    int base = snprintf(path, size, "%s/stubs-win32", temp != NULL && *temp != 0 ? temp : "/tmp");
    if (base < 0 || (size_t)base >= size)
    {
        return FALSE;
    }
    if (create_parent)
    {
        mkdir(path, 0700);
    }
    int length = snprintf(path + base, size - base, "/%s", name);
    if (length < 0 || (size_t)length >= size - base)
    {
        return FALSE;
    }
    char *slash = strrchr(path, '/');
    if (create_parent && slash > path + base)
    {
        *slash = 0;
        mkdir(path, 0700);
        *slash = '/';
    }
    return TRUE;
}

/* The record of a window its program announced, while that program lives. */
static BOOL read_window(HWND window, window_record *record)
{
    char name[64];
    char path[PATH_MAX];
    snprintf(name, sizeof name, "windows/%" PRIuPTR, (uintptr_t)window);
    if (window == NULL || !desktop_path(path, sizeof path, name, FALSE))
    {
        return FALSE;
    }
    FILE *file = fopen(path, "r");
    if (file == NULL)
    {
        return FALSE;
    }
    unsigned long processId = 0;
    unsigned long threadId = 0;
    int fields = fscanf(file, "%lu %lu %255[^\n]", &processId, &threadId, record->className);
    fclose(file);
    if (fields != 3 || processId == 0 || (kill((pid_t)processId, 0) != 0 && errno != EPERM))
    {
        return FALSE;
    }
    record->processId = (DWORD)processId;
    record->threadId = (DWORD)threadId;
    return TRUE;
}

HWND GetForegroundWindow(void)
{
    char path[PATH_MAX];
    window_record record;
    uintptr_t window = 0;
    if (!desktop_path(path, sizeof path, "foreground", FALSE))
    {
        return NULL;
    }
    FILE *file = fopen(path, "r");
    if (file == NULL)
    {
        return NULL;
    }
    int fields = fscanf(file, "%" SCNuPTR, &window);
    fclose(file);
    return fields == 1 && read_window((HWND)window, &record) ? (HWND)window : NULL;
}

/* Announced windows are top-level and unowned: their root and root owner are themselves; their
 * parent would be the desktop window, which is not stood in. */
HWND GetAncestor(HWND window, UINT flags)
{
    window_record record;
    return (flags == GA_ROOT || flags == GA_ROOTOWNER) && read_window(window, &record) ? window : NULL;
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
    window_record record;
    BOOL known = read_window(window, &record);
    if (processId != NULL)
    {
        *processId = known ? record.processId : 0;
    }
    return known ? record.threadId : 0;
}

BOOL IsWindow(HWND window)
{
    window_record record;
    return read_window(window, &record);
}

BOOL IsWindowVisible(HWND window)
{
    return FALSE;
}

BOOL IsIconic(HWND window)
{
    return FALSE;
}

/* The class name the window's program announced (ASCII, as window class names are here). */
int GetClassNameW(HWND window, WCHAR *className, int capacity)
{
    window_record record;
    int length = 0;
    if (className == NULL || capacity <= 0)
    {
        return 0;
    }
    if (read_window(window, &record))
    {
        for (; record.className[length] != 0 && length < capacity - 1; length++)
        {
            className[length] = (unsigned char)record.className[length];
        }
    }
    className[length] = 0;
    return length;
}

BOOL GetGUIThreadInfo(DWORD threadId, void *info)
{
    return FALSE;
}

/* The announced windows whose programs live, until the callback answers FALSE. */
BOOL EnumWindows(WNDENUMPROC callback, LPARAM parameter)
{
    char path[PATH_MAX];
    if (callback == NULL || !desktop_path(path, sizeof path, "windows", FALSE))
    {
        return FALSE;
    }
    DIR *windows = opendir(path);
    if (windows == NULL)
    {
        return TRUE;
    }
    struct dirent *item;
    BOOL going = TRUE;
    while (going && (item = readdir(windows)) != NULL)
    {
        char *end;
        uintptr_t window = (uintptr_t)strtoull(item->d_name, &end, 10);
        window_record record;
        if (*end == 0 && end != item->d_name && read_window((HWND)window, &record))
        {
            going = callback((HWND)window, parameter);
        }
    }
    closedir(windows);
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

/* Hooks are kept as live handles so that unhooking answers as Windows does; none fires. */
typedef struct
{
    uintptr_t handle;
    int kind;
} live_hook;

static pthread_mutex_t hooks_lock = PTHREAD_MUTEX_INITIALIZER;
static live_hook *live_hooks;
static size_t live_hook_count;
static uintptr_t next_hook = 1;

uintptr_t hook_add(int kind)
{
    uintptr_t hook = 0;
    pthread_mutex_lock(&hooks_lock);
    live_hook *grown = realloc(live_hooks, (live_hook_count + 1) * sizeof *live_hooks);
    if (grown != NULL)
    {
        live_hooks = grown;
        hook = next_hook++;
        live_hooks[live_hook_count].handle = hook;
        live_hooks[live_hook_count++].kind = kind;
    }
    pthread_mutex_unlock(&hooks_lock);
    return hook;
}

BOOL hook_remove(uintptr_t hook, int kind)
{
    BOOL found = FALSE;
    pthread_mutex_lock(&hooks_lock);
    for (size_t i = 0; i < live_hook_count; i++)
    {
        if (live_hooks[i].handle == hook && live_hooks[i].kind == kind)
        {
            live_hooks[i] = live_hooks[--live_hook_count];
            found = TRUE;
            break;
        }
    }
    pthread_mutex_unlock(&hooks_lock);
    return found;
}

HWINEVENTHOOK SetWinEventHook(DWORD eventMin, DWORD eventMax, HMODULE module, WINEVENTPROC callback,
    DWORD processId, DWORD threadId, DWORD flags)
{
    return callback == NULL ? NULL : (HWINEVENTHOOK)hook_add(HOOK_WINEVENT);
}

BOOL UnhookWinEvent(HWINEVENTHOOK hook)
{
    return hook_remove((uintptr_t)hook, HOOK_WINEVENT);
}
