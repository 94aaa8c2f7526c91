/*
 * Finds the top-level window of the presentation host, preferring the foreground window when it
 * already belongs to the host.
 */
using System;
using AlvoMex.Presentation;
using SyvaRix.Utilities;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {

        public IntPtr GetApplicationWindowHandle(bool connect = true)
        {
            // Checks four sources in order and returns the first that passes: the foreground frame
            // window (returned as its root), the current Application's HWND, the HWND after
            // reconnecting, and finally a window search. Any exception yields IntPtr.Zero.
            try
            {
                var foreground = Win32.GetForegroundWindow();
                if (Win32.IsPresentationFrameWindow(foreground, HostKind))
                {
                    var root = Win32.GetRootWindow(foreground);
                    if (root != IntPtr.Zero) return root;
                }

                if (Application != null)
                {
                    try
                    {
                        // An HWND of 0 becomes IntPtr.Zero, which fails the frame check and falls
                        // through to the next source.
                        var raw = Convert.ToInt64(Application.HWND);
                        IntPtr hwnd = raw == 0 ? IntPtr.Zero : new IntPtr(raw);
                        if (Win32.IsPresentationFrameWindow(hwnd, HostKind))
                        {
                            return hwnd;
                        }
                    }
                    catch
                    {
                        // Keep the synchronous path robust across Office implementations.
                    }
                }

                // Connect(false) runs only when the caller allows it, so passing connect: false
                // never starts a connection attempt.
                if (connect && Connect(false) && Application != null)
                {
                    try
                    {
                        var raw = Convert.ToInt64(Application.HWND);
                        IntPtr hwnd = raw == 0 ? IntPtr.Zero : new IntPtr(raw);
                        if (Win32.IsPresentationFrameWindow(hwnd, HostKind))
                        {
                            return hwnd;
                        }
                    }
                    catch
                    {
                    }
                }

                return Win32.FindPresentationFrameWindow(HostKind);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }
    }
}
