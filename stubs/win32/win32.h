/* Stand-in for the Windows SDK types the stubs/win32 libraries use: the Windows API's names for
 * the C types that Mono marshals on x86_64 Linux (plain C calling convention, 4-byte BOOL). */
#ifndef STUBS_WIN32_H
#define STUBS_WIN32_H

#include <stddef.h>
#include <stdint.h>

typedef int BOOL;
typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;
typedef intptr_t LRESULT;
typedef uintptr_t ULONG_PTR;
typedef size_t SIZE_T;
typedef void *HANDLE;
typedef void *HWND;
typedef void *HMODULE;
typedef void *HGLOBAL;
typedef void *HLOCAL;
typedef void *HWINEVENTHOOK;

typedef struct
{
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

typedef struct
{
    LONG x;
    LONG y;
} POINT;

typedef struct
{
    LONG left;
    LONG top;
    LONG right;
    LONG bottom;
} RECT;

#define TRUE 1
#define FALSE 0
#define MAX_PATH 260
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

#endif
