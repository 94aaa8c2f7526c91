/* Stand-in for kernel32.dll (libkernel32.so), the call only the AlvoMex add-in declares:
 * GetCurrentThreadId answers the calling thread's Linux thread id, which, like a Windows thread
 * id, differs between threads and stays fixed for a thread's life. */
#define _GNU_SOURCE
#include <sys/syscall.h>
#include <unistd.h>
#include "win32.h"

DWORD GetCurrentThreadId(void)
{
    return (DWORD)syscall(SYS_gettid);
}
