/*
 * Returns the presentation host's main frame window handle, trying the foreground window, the
 * current Application's HWND, a fresh Connect, then a window search, and stopping at the first
 * that Win32.IsPresentationFrameWindow accepts for HostKind.
 */
using SyvaRix.Utilities;
using System;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public IntPtr GetApplicationWindowHandle(bool connect = true)
        {
            try
            {
                var foreground = Win32.GetForegroundWindow();
                if (Win32.IsPresentationFrameWindow(foreground, HostKind))
                {
                    // A matching foreground window is mapped to its root, so a focused child
                    // window still yields the top-level frame; a zero root falls through to the
                    // next source.
                    var root = Win32.GetRootWindow(foreground);
                    if (root != IntPtr.Zero) return root;
                }

                if (Application != null)
                {
                    try
                    {
                        // HWND is widened through Int64 before building the IntPtr; any failure
                        // reading or converting it is swallowed so the next source is tried.
                        var val = (long)Convert.ToInt64(Application.HWND);
                        var handle = val == 0 ? IntPtr.Zero : new IntPtr(val);
                        if (Win32.IsPresentationFrameWindow(handle, HostKind)) return handle;
                    }
                    catch { }
                }

                // Only with connect true does this attempt Connect(false) and re-read HWND.
                if (connect && Connect(false) && Application != null)
                {
                    try
                    {
                        var val = (long)Convert.ToInt64(Application.HWND);
                        var handle = val == 0 ? IntPtr.Zero : new IntPtr(val);
                        if (Win32.IsPresentationFrameWindow(handle, HostKind)) return handle;
                    }
                    catch { }
                }

                // Last resort is a window search; any exception anywhere above yields IntPtr.Zero
                // instead.
                return Win32.FindPresentationFrameWindow(HostKind);
            }
            catch { return IntPtr.Zero; }
        }
    }
}
