/* What the user32 parts of the stubs/win32 stand-in share: the folder in which the processes that
 * load the stand-in meet, as Windows' programs meet on one desktop, and the table of live hooks.
 * The folder is $TMPDIR/stubs-win32 (/tmp/stubs-win32 without TMPDIR), beside Mono's named pipes,
 * so runs given their own TMPDIR stay apart. It holds:
 *   windows/<hwnd>     "<pid> <thread id> <class name>", written by a program for its top-level window
 *                      while the window exists (stubs/PowerPointHost for its frame window);
 *   foreground         "<hwnd>" of the window that program made active, removed when it is no longer;
 *   clipboard/<format> the bytes put on the clipboard in each format, clipboard-formats the registered
 *                      format names (one a line, the first is 0xC000) and clipboard.lock. */
#ifndef STUBS_WIN32_DESKTOP_H
#define STUBS_WIN32_DESKTOP_H

#include "win32.h"

/* Writes <folder>/<name> into path, creating the folder and name's own folder when create_parent;
 * fails when the path does not fit. */
BOOL desktop_path(char *path, size_t size, const char *name, BOOL create_parent);

#define HOOK_WINEVENT 1
#define HOOK_WINDOWS 2

/* A new live hook handle of the kind, or 0 when none can be made. */
uintptr_t hook_add(int kind);
/* Ends the live hook of that kind; false when there is none. */
BOOL hook_remove(uintptr_t hook, int kind);

#endif
