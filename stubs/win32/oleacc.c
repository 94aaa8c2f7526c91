/* Stand-in for oleacc.dll (liboleacc.so): an object from a window. There are no windows on this
 * machine to ask, so the call fails with E_FAIL and no object. */
#include "win32.h"

#define E_FAIL ((HRESULT)0x80004005)

HRESULT AccessibleObjectFromWindow(HWND window, DWORD objectId, const GUID *interfaceId, void **value)
{
    if (value != NULL)
    {
        *value = NULL;
    }
    return E_FAIL;
}
