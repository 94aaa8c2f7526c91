/* Stand-in for ole32.dll (libole32.so): ProgID lookups. This machine has no COM class registry,
 * so no ProgID resolves: both calls answer CO_E_CLASSSTRING, as Windows does for an unregistered
 * ProgID, and leave a zero CLSID. */
#include <string.h>
#include "win32.h"

#define CO_E_CLASSSTRING ((HRESULT)0x800401F3)

HRESULT CLSIDFromProgID(const WCHAR *progId, GUID *classId)
{
    if (classId != NULL)
    {
        memset(classId, 0, sizeof *classId);
    }
    return CO_E_CLASSSTRING;
}

HRESULT CLSIDFromProgIDEx(const WCHAR *progId, GUID *classId)
{
    return CLSIDFromProgID(progId, classId);
}
