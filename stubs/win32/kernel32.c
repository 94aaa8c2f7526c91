/* Stand-in for kernel32.dll (libkernel32.so): the Toolhelp process snapshot, CloseHandle and the
 * Global/Local memory calls the code declares (and GlobalSize, which the user32 stand-in's clipboard calls).
 * The snapshot is the real process list of this machine, read from /proc when it is taken: ids and
 * parent ids and thread counts from /proc/<pid>/stat, the executable name from /proc/<pid>/comm
 * (a process started through a symlink reports the symlink's name, e.g. POWERPNT).
 * CharSet.Unicode declarations are exported under their W names, which Mono looks up first. */
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

#define TH32CS_SNAPPROCESS 0x00000002
#define GMEM_ZEROINIT 0x0040

/* PROCESSENTRY32W, laid out as the C# ProcessEntry32 (CharSet.Unicode) declares it. */
typedef struct
{
    DWORD dwSize;
    DWORD cntUsage;
    DWORD th32ProcessID;
    ULONG_PTR th32DefaultHeapID;
    DWORD th32ModuleID;
    DWORD cntThreads;
    DWORD th32ParentProcessID;
    LONG pcPriClassBase;
    DWORD dwFlags;
    WCHAR szExeFile[MAX_PATH];
} PROCESSENTRY32W;

typedef struct snapshot
{
    struct snapshot *next;
    PROCESSENTRY32W *entries;
    size_t count;
    size_t cursor;
} snapshot;

static pthread_mutex_t snapshots_lock = PTHREAD_MUTEX_INITIALIZER;
static snapshot *live_snapshots;

/* UTF-8 (what /proc holds) to UTF-16, cut to fit and always terminated. */
static void utf8_to_utf16(const char *text, WCHAR *target, size_t capacity)
{
    const unsigned char *s = (const unsigned char *)text;
    size_t n = 0;
    while (*s != 0 && n + 2 < capacity)
    {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra == 3 ? 0x07 : extra == 2 ? 0x0F : extra == 1 ? 0x1F : 0x7F;
        for (; extra > 0 && (*s & 0xC0) == 0x80; extra--)
        {
            c = (c << 6) | (*s++ & 0x3F);
        }
        if (c >= 0x10000)
        {
            c -= 0x10000;
            target[n++] = (WCHAR)(0xD800 | (c >> 10));
            target[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        }
        else
        {
            target[n++] = (WCHAR)c;
        }
    }
    target[n] = 0;
}

/* Windows base priority of the class nearest to the process's nice value. */
static LONG priority_base(long nice)
{
    return nice >= 15 ? 4 : nice >= 5 ? 6 : nice > -5 ? 8 : nice > -15 ? 10 : 13;
}

/* Fills one entry from /proc/<pid>; fails when the process has gone meanwhile. */
static BOOL read_process(const char *pid, PROCESSENTRY32W *entry)
{
    char path[64];
    char stat[1024];
    char comm[64] = "";
    snprintf(path, sizeof path, "/proc/%s/stat", pid);
    FILE *file = fopen(path, "r");
    if (file == NULL)
    {
        return FALSE;
    }
    size_t length = fread(stat, 1, sizeof stat - 1, file);
    fclose(file);
    stat[length] = 0;
    char *fields = strrchr(stat, ')');
    int parent = 0;
    long nice = 0;
    long threads = 0;
    if (fields == NULL ||
        sscanf(fields + 1, " %*c %d %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %ld %ld",
            &parent, &nice, &threads) != 3)
    {
        return FALSE;
    }
    snprintf(path, sizeof path, "/proc/%s/comm", pid);
    file = fopen(path, "r");
    if (file == NULL)
    {
        return FALSE;
    }
    if (fgets(comm, sizeof comm, file) != NULL)
    {
        comm[strcspn(comm, "\n")] = 0;
    }
    fclose(file);
    memset(entry, 0, sizeof *entry);
    entry->dwSize = sizeof *entry;
    entry->th32ProcessID = (DWORD)strtoul(pid, NULL, 10);
    entry->th32ParentProcessID = (DWORD)parent;
    entry->cntThreads = (DWORD)threads;
    entry->pcPriClassBase = priority_base(nice);
    utf8_to_utf16(comm, entry->szExeFile, MAX_PATH);
    return TRUE;
}

static BOOL read_processes(snapshot *snap)
{
    DIR *proc = opendir("/proc");
    if (proc == NULL)
    {
        return FALSE;
    }
    size_t capacity = 0;
    struct dirent *item;
    while ((item = readdir(proc)) != NULL)
    {
        if (!isdigit((unsigned char)item->d_name[0]))
        {
            continue;
        }
        if (snap->count == capacity)
        {
            capacity = capacity == 0 ? 256 : capacity * 2;
            PROCESSENTRY32W *grown = realloc(snap->entries, capacity * sizeof *grown);
            if (grown == NULL)
            {
                closedir(proc);
                return FALSE;
            }
            snap->entries = grown;
        }
        if (read_process(item->d_name, &snap->entries[snap->count]))
        {
            snap->count++;
        }
    }
    closedir(proc);
    return TRUE;
}

HANDLE CreateToolhelp32Snapshot(DWORD flags, DWORD processId)
{
    snapshot *snap = calloc(1, sizeof *snap);
    if (snap == NULL)
    {
        return INVALID_HANDLE_VALUE;
    }
    if ((flags & TH32CS_SNAPPROCESS) != 0 && !read_processes(snap))
    {
        free(snap->entries);
        free(snap);
        return INVALID_HANDLE_VALUE;
    }
    pthread_mutex_lock(&snapshots_lock);
    snap->next = live_snapshots;
    live_snapshots = snap;
    pthread_mutex_unlock(&snapshots_lock);
    return snap;
}

/* Copies the entry at the cursor (after moving it unless first) while the snapshot lock is held. */
static BOOL next_process(HANDLE handle, PROCESSENTRY32W *entry, BOOL first)
{
    BOOL found = FALSE;
    pthread_mutex_lock(&snapshots_lock);
    for (snapshot *snap = live_snapshots; snap != NULL; snap = snap->next)
    {
        if (snap != handle)
        {
            continue;
        }
        if (entry != NULL && entry->dwSize >= sizeof *entry)
        {
            snap->cursor = first ? 0 : snap->cursor + 1;
            if (snap->cursor < snap->count)
            {
                *entry = snap->entries[snap->cursor];
                found = TRUE;
            }
        }
        break;
    }
    pthread_mutex_unlock(&snapshots_lock);
    return found;
}

BOOL Process32FirstW(HANDLE snapshot, PROCESSENTRY32W *entry)
{
    return next_process(snapshot, entry, TRUE);
}

BOOL Process32NextW(HANDLE snapshot, PROCESSENTRY32W *entry)
{
    return next_process(snapshot, entry, FALSE);
}

/* Snapshots are the only handles this library hands out; any other handle is invalid. */
BOOL CloseHandle(HANDLE handle)
{
    snapshot *found = NULL;
    pthread_mutex_lock(&snapshots_lock);
    for (snapshot **link = &live_snapshots; *link != NULL; link = &(*link)->next)
    {
        if (*link == handle)
        {
            found = *link;
            *link = found->next;
            break;
        }
    }
    pthread_mutex_unlock(&snapshots_lock);
    if (found == NULL)
    {
        return FALSE;
    }
    free(found->entries);
    free(found);
    return TRUE;
}

/* Global memory is one fixed block: the handle is the block, and locking returns it. The block's
 * size is kept in front of it, where GlobalSize reads it (the clipboard in user32 copies it). */
typedef union
{
    SIZE_T bytes;
    max_align_t alignment;
} global_header;

HGLOBAL GlobalAlloc(UINT flags, SIZE_T bytes)
{
    size_t size = sizeof(global_header) + (bytes == 0 ? 1 : bytes);
    global_header *header = (flags & GMEM_ZEROINIT) != 0 ? calloc(1, size) : malloc(size);
    if (header == NULL)
    {
        return NULL;
    }
    header->bytes = bytes;
    return header + 1;
}

SIZE_T GlobalSize(HGLOBAL memory)
{
    return memory == NULL ? 0 : ((global_header *)memory - 1)->bytes;
}

void *GlobalLock(HGLOBAL memory)
{
    return memory;
}

/* A fixed block keeps no lock count, so it is unlocked after every call, as Windows reports. */
BOOL GlobalUnlock(HGLOBAL memory)
{
    return FALSE;
}

HGLOBAL GlobalFree(HGLOBAL memory)
{
    if (memory != NULL)
    {
        free((global_header *)memory - 1);
    }
    return NULL;
}

HLOCAL LocalFree(HLOCAL memory)
{
    free(memory);
    return NULL;
}
