/* Stand-in for oleaut32.dll (liboleaut32.so): the running object table lookup. Nothing registers
 * a running object on this machine, so GetActiveObject answers MK_E_UNAVAILABLE with no object. */
#include "win32.h"

#define MK_E_UNAVAILABLE ((HRESULT)0x800401E3)

HRESULT GetActiveObject(const GUID *classId, void *reserved, void **value)
{
    if (value != NULL)
    {
        *value = NULL;
    }
    return MK_E_UNAVAILABLE;
}
