/* Stand-in for user32.dll (libuser32.so), the clipboard calls the code declares: one clipboard for
 * the processes that load the stand-in, kept in their shared folder (desktop.h). It is open to one
 * thread at a time (an exclusive lock on clipboard.lock, so a second opener fails with
 * ERROR_ACCESS_DENIED, as while another program holds the Windows clipboard); each format's data is
 * the file clipboard/<format id>, written from the global memory block handed to SetClipboardData
 * (which then belongs to the clipboard and is freed), and EmptyClipboard removes them all.
 * Registered format names get ids from 0xC000 in the order first registered, the same in every
 * process (clipboard-formats, one name a line). Failures set the Windows error code in errno, where
 * Mono's Marshal.GetLastWin32Error reads it. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/syscall.h>
#include <unistd.h>
#include "desktop.h"

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_CLIPBOARD_NOT_OPEN 1418
#define FIRST_REGISTERED_FORMAT 0xC000
#define MAX_FORMAT_NAME 256

SIZE_T GlobalSize(HGLOBAL memory);
void *GlobalLock(HGLOBAL memory);
BOOL GlobalUnlock(HGLOBAL memory);
HGLOBAL GlobalFree(HGLOBAL memory);

static pthread_mutex_t clipboard_lock = PTHREAD_MUTEX_INITIALIZER;
static int clipboard_fd = -1;
static pid_t clipboard_thread;

static pid_t current_thread(void)
{
    return (pid_t)syscall(SYS_gettid);
}

static BOOL fail(int error)
{
    errno = error;
    return FALSE;
}

/* True when the calling thread has the clipboard open. */
static BOOL opened_here(void)
{
    pthread_mutex_lock(&clipboard_lock);
    BOOL open = clipboard_fd >= 0 && clipboard_thread == current_thread();
    pthread_mutex_unlock(&clipboard_lock);
    return open;
}

BOOL OpenClipboard(HWND newOwner)
{
    char path[PATH_MAX];
    BOOL opened = FALSE;
    pthread_mutex_lock(&clipboard_lock);
    if (clipboard_fd >= 0)
    {
        opened = clipboard_thread == current_thread();
    }
    else if (desktop_path(path, sizeof path, "clipboard.lock", TRUE))
    {
        int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
        if (fd >= 0 && flock(fd, LOCK_EX | LOCK_NB) == 0)
        {
            clipboard_fd = fd;
            clipboard_thread = current_thread();
            opened = TRUE;
        }
        else if (fd >= 0)
        {
            close(fd);
        }
    }
    pthread_mutex_unlock(&clipboard_lock);
    return opened ? TRUE : fail(ERROR_ACCESS_DENIED);
}

BOOL CloseClipboard(void)
{
    BOOL closed = FALSE;
    pthread_mutex_lock(&clipboard_lock);
    if (clipboard_fd >= 0 && clipboard_thread == current_thread())
    {
        close(clipboard_fd);
        clipboard_fd = -1;
        closed = TRUE;
    }
    pthread_mutex_unlock(&clipboard_lock);
    return closed ? TRUE : fail(ERROR_CLIPBOARD_NOT_OPEN);
}

BOOL EmptyClipboard(void)
{
    char path[PATH_MAX];
    if (!opened_here() || !desktop_path(path, sizeof path, "clipboard/", TRUE))
    {
        return fail(ERROR_CLIPBOARD_NOT_OPEN);
    }
    DIR *folder = opendir(path);
    if (folder == NULL)
    {
        return TRUE;
    }
    struct dirent *item;
    while ((item = readdir(folder)) != NULL)
    {
        if (item->d_name[0] != '.')
        {
            unlinkat(dirfd(folder), item->d_name, 0);
        }
    }
    closedir(folder);
    return TRUE;
}

/* Writes the bytes to clipboard/<format> through a temporary file, so no reader sees half of them. */
static BOOL write_format(UINT format, const void *data, size_t size)
{
    char name[64];
    char path[PATH_MAX];
    char temporary[PATH_MAX + 8];
    snprintf(name, sizeof name, "clipboard/%u", format);
    if (!desktop_path(path, sizeof path, name, TRUE))
    {
        return FALSE;
    }
    snprintf(temporary, sizeof temporary, "%s.part", path);
    FILE *file = fopen(temporary, "wb");
    if (file == NULL)
    {
        return FALSE;
    }
    BOOL written = fwrite(data, 1, size, file) == size;
    written = fclose(file) == 0 && written && rename(temporary, path) == 0;
    if (!written)
    {
        unlink(temporary);
    }
    return written;
}

/* Delayed rendering (a NULL handle) is not stood in: nothing would be asked to render the data. */
HANDLE SetClipboardData(UINT format, HANDLE memory)
{
    if (!opened_here())
    {
        fail(ERROR_CLIPBOARD_NOT_OPEN);
        return NULL;
    }
    void *data = memory == NULL ? NULL : GlobalLock(memory);
    if (data == NULL)
    {
        fail(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    BOOL written = write_format(format, data, GlobalSize(memory));
    GlobalUnlock(memory);
    if (!written)
    {
        return NULL;
    }
    GlobalFree(memory);
    return memory;
}

/* UTF-16 to UTF-8 (format names), cut to fit and always terminated; false for an empty name. */
static BOOL utf16_to_utf8(const WCHAR *text, char *target, size_t capacity)
{
    size_t n = 0;
    for (; *text != 0; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        }
        int extra = c >= 0x10000 ? 3 : c >= 0x800 ? 2 : c >= 0x80 ? 1 : 0;
        if (n + extra + 2 > capacity)
        {
            break;
        }
        static const unsigned char lead[] = { 0x00, 0xC0, 0xE0, 0xF0 };
        target[n++] = (char)(lead[extra] | (c >> (6 * extra)));
        for (int shift = 6 * (extra - 1); shift >= 0; shift -= 6)
        {
            target[n++] = (char)(0x80 | ((c >> shift) & 0x3F));
        }
    }
    target[n] = 0;
    return n > 0;
}

/* Names compare without regard to case, as Windows compares them. */
UINT RegisterClipboardFormatW(const WCHAR *format)
{
    char name[MAX_FORMAT_NAME];
    char line[MAX_FORMAT_NAME + 2];
    char path[PATH_MAX];
    if (format == NULL || !utf16_to_utf8(format, name, sizeof name) || strchr(name, '\n') != NULL
        || !desktop_path(path, sizeof path, "clipboard-formats", TRUE))
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    FILE *file = fopen(path, "a+");
    if (file == NULL)
    {
        return 0;
    }
    flock(fileno(file), LOCK_EX);
    UINT index = 0;
    BOOL found = FALSE;
    rewind(file);
    while (!found && fgets(line, sizeof line, file) != NULL)
    {
        line[strcspn(line, "\n")] = 0;
        found = strcasecmp(line, name) == 0;
        index += found ? 0 : 1;
    }
    BOOL known = found || (fprintf(file, "%s\n", name) > 0 && fflush(file) == 0);
    flock(fileno(file), LOCK_UN);
    fclose(file);
    return known ? FIRST_REGISTERED_FORMAT + index : 0;
}
