/*
 * Looks up COM objects that are already running: GetActiveObject resolves a ProgID to a CLSID and
 * asks OLE Automation for the active instance, while GetOfficeNativeObject asks a window for its
 * native object model through the accessibility API. Both return null instead of throwing when a
 * lookup fails.
 */
using System.Runtime.InteropServices;

namespace SyvaRix.Utilities;

internal static class ComHelpers
{
    public static object? GetActiveObject(string progId)
    {
        var guid = Guid.Empty;
        var hr = CLSIDFromProgIDEx(progId, out guid);
        // HRESULTs are negative on failure; the older CLSIDFromProgID is tried only when the Ex
        // form fails.
        if (hr < 0)
        {
            hr = CLSIDFromProgID(progId, out guid);
        }

        if (hr < 0)
        {
            return null;
        }

        hr = GetActiveObject(ref guid, IntPtr.Zero, out object? obj);
        return hr < 0 ? null : obj;
    }

    public static object? GetOfficeNativeObject(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return null;
        }

        var iid = new Guid("00020400-0000-0000-C000-000000000046");
        try
        {
            // Requests the interface identified by iid for the window's ObjIdNativeOm object; any
            // exception from the call or its marshaling also yields null.
            var hr = AccessibleObjectFromWindow(hwnd, ObjIdNativeOm, ref iid, out object? obj);
            return hr < 0 ? null : obj;
        }
        catch
        {
            return null;
        }
    }

    private const uint ObjIdNativeOm = 0xFFFFFFF0;

    [DllImport("ole32.dll")]
    private static extern int CLSIDFromProgIDEx([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

    [DllImport("ole32.dll")]
    private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object? ppunk);

    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint dwObjectId, ref Guid riid, [MarshalAs(UnmanagedType.IDispatch)] out object? ppvObject);
}
