/* Stand-in for shcore.dll (libshcore.so): the per-monitor DPI query the shell's feature panels
 * declare (SyvaRix.Utilities.Win32). No monitor handle exists here, so the query fails as Windows
 * fails for an invalid monitor (E_INVALIDARG) and the callers use 96 DPI. */
#include "win32.h"

HRESULT GetDpiForMonitor(void *monitor, int dpiType, UINT *dpiX, UINT *dpiY)
{
    if (dpiX != NULL)
    {
        *dpiX = 0;
    }
    if (dpiY != NULL)
    {
        *dpiY = 0;
    }
    return (HRESULT)0x80070057;
}
