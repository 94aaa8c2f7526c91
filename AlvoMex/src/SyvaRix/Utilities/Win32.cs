/*
 * Wraps user32 calls that relate windows to process names, find the largest top-level window of a
 * process or presentation host, and test whether the foreground window's thread shows a text
 * caret. The host-based overloads take process names and frame class checks from a resolved
 * presentation host profile. ComHelpers returns live COM objects, either by class name through the
 * running-object registry or from a window's native object model. Any failure becomes null, false
 * or zero rather than an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SyvaRix.Utilities
{
    internal static partial class Win32
    {
        /// <summary>
        /// The root flag for GetAncestor, used to climb from any window to its top-level owner
        /// chain root.
        /// </summary>
        private const uint GaRoot = 2;
        /// <summary>
        /// The caret-blinking bit in the GUI thread info flags.
        /// </summary>
        private const uint GuiCaretBlinking = 0x00000001;

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        internal static extern bool IsWindow(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr window, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder className, int capacity);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr window, out Rect rect);

        internal static bool IsWindowMinimized(IntPtr window)
        {
            return window != IntPtr.Zero && IsIconic(window);
        }

        internal static IntPtr GetRootWindow(IntPtr window)
        {
            return window == IntPtr.Zero ? IntPtr.Zero : GetAncestor(window, GaRoot);
        }

        /// <summary>
        /// Returns 0 for a zero handle or when the call reports thread id 0, which it does for an
        /// invalid window.
        /// </summary>
        internal static int GetWindowProcessIdValue(IntPtr window)
        {
            if (window == IntPtr.Zero)
            {
                return 0;
            }

            uint processId;
            return GetWindowThreadProcessId(window, out processId) != 0 ? (int)processId : 0;
        }

        internal static bool IsForegroundProcess(string processName)
        {
            return IsWindowFromProcess(GetForegroundWindow(), processName);
        }

        /// <summary>
        /// The process is looked up by id and compared by name, ignoring case; ProcessName carries
        /// no ".exe" suffix. A process that has exited, or one that cannot be opened, makes the
        /// lookup throw, which becomes false.
        /// </summary>
        internal static bool IsWindowFromProcess(IntPtr window, string processName)
        {
            int processId = GetWindowProcessIdValue(window);

            if (processId <= 0)
            {
                return false;
            }

            try
            {
                using (var process = System.Diagnostics.Process.GetProcessById(processId))
                {
                    return string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsPowerPointFrameWindow(IntPtr window)
        {
            return IsPresentationFrameWindow(window, AlvoMex.Presentation.PresentationHostKind.PowerPoint);
        }

        /// <summary>
        /// Resolves to the root window, requires it to belong to one of the profile's process
        /// names, then lets the profile judge the window class. The class buffer holds 64
        /// characters, and longer names come back truncated.
        /// </summary>
        internal static bool IsPresentationFrameWindow(IntPtr window, AlvoMex.Presentation.PresentationHostKind hostKind)
        {
            IntPtr root = GetRootWindow(window);

            if (root == IntPtr.Zero || !IsWindow(root))
            {
                return false;
            }

            var profile = AlvoMex.Presentation.PresentationHosts.Resolve(hostKind);
            bool processMatches = false;

            foreach (string processName in profile.ProcessNames)
            {
                if (IsWindowFromProcess(root, processName))
                {
                    processMatches = true;
                    break;
                }
            }

            if (!processMatches)
            {
                return false;
            }

            var className = new StringBuilder(64);

            if (GetClassName(root, className, className.Capacity) <= 0)
            {
                return false;
            }

            return profile.IsFrameClass(className.ToString());
        }

        /// <summary>
        /// Hidden and minimized windows are skipped, and the area is computed in long so large
        /// rectangles cannot overflow int. Because bestArea starts at -1, a zero-area window still
        /// qualifies. Only a strictly larger area replaces the current best, so ties keep the
        /// earlier window. The result is zero when no window matches.
        /// </summary>
        internal static IntPtr FindLargestVisibleWindowForProcess(string processName)
        {
            IntPtr best = IntPtr.Zero;
            long bestArea = -1;

            // Each callback returns true so that enumeration continues through every top-level
            // window.
            EnumWindows((window, _) =>
            {
                if (!IsWindowVisible(window) || IsIconic(window))
                {
                    return true;
                }

                if (!IsWindowFromProcess(window, processName))
                {
                    return true;
                }

                if (!GetWindowRect(window, out Rect rect))
                {
                    return true;
                }

                int width = Math.Max(0, rect.Right - rect.Left);
                int height = Math.Max(0, rect.Bottom - rect.Top);
                long area = (long)width * height;

                if (area > bestArea)
                {
                    bestArea = area;
                    best = window;
                }

                return true;
            }, IntPtr.Zero);

            return best;
        }

        internal static IntPtr FindPowerPointFrameWindow()
        {
            return FindPresentationFrameWindow(AlvoMex.Presentation.PresentationHostKind.PowerPoint);
        }

        /// <summary>
        /// Unlike the process search, this does not filter on visibility or minimized state. A
        /// window whose rectangle cannot be read still counts, with area 0, and the stored handle
        /// is its root window.
        /// </summary>
        internal static IntPtr FindPresentationFrameWindow(AlvoMex.Presentation.PresentationHostKind hostKind)
        {
            IntPtr best = IntPtr.Zero;
            long bestArea = -1;

            EnumWindows((window, _) =>
            {
                if (!IsPresentationFrameWindow(window, hostKind))
                {
                    return true;
                }

                long area = GetWindowRect(window, out Rect rect)
                    ? (long)Math.Max(0, rect.Right - rect.Left) * Math.Max(0, rect.Bottom - rect.Top)
                    : 0;

                if (area > bestArea)
                {
                    bestArea = area;
                    best = GetRootWindow(window);
                }

                return true;
            }, IntPtr.Zero);

            return best;
        }

        /// <summary>
        /// The foreground window must belong to the named process. Its GUI thread must report a
        /// caret handle and a caret rectangle with positive height or positive width. If
        /// requireBlinking is set, the blinking flag must also be on.
        /// </summary>
        internal static bool HasForegroundCaret(string processName, bool requireBlinking)
        {
            IntPtr foreground = GetForegroundWindow();

            if (!IsWindowFromProcess(foreground, processName))
            {
                return false;
            }

            uint _;
            uint threadId = GetWindowThreadProcessId(foreground, out _);

            if (threadId == 0)
            {
                return false;
            }

            // Size must be set before the call, because GetGUIThreadInfo reads it to check the
            // structure layout.
            var info = new GuiThreadInfo
            {
                Size = Marshal.SizeOf(typeof(GuiThreadInfo))
            };

            if (!GetGUIThreadInfo(threadId, ref info) || info.Caret == IntPtr.Zero)
            {
                return false;
            }

            // Only a rectangle that is degenerate in both directions is rejected; a caret with
            // zero width but positive height passes.
            if (info.CaretRect.Bottom <= info.CaretRect.Top && info.CaretRect.Right <= info.CaretRect.Left)
            {
                return false;
            }

            return !requireBlinking || (info.Flags & GuiCaretBlinking) != 0;
        }

        /// <summary>
        /// Same checks as the overload above, except that the foreground window may belong to any
        /// process name listed in the host profile.
        /// </summary>
        internal static bool HasForegroundCaret(
            AlvoMex.Presentation.PresentationHostKind hostKind,
            bool requireBlinking)
        {
            IntPtr foreground = GetForegroundWindow();
            var profile = AlvoMex.Presentation.PresentationHosts.Resolve(hostKind);
            bool processMatches = false;

            foreach (string processName in profile.ProcessNames)
            {
                if (IsWindowFromProcess(foreground, processName))
                {
                    processMatches = true;
                    break;
                }
            }

            if (!processMatches)
            {
                return false;
            }

            uint ignored;
            uint threadId = GetWindowThreadProcessId(foreground, out ignored);

            if (threadId == 0)
            {
                return false;
            }

            var info = new GuiThreadInfo
            {
                Size = Marshal.SizeOf(typeof(GuiThreadInfo))
            };

            if (!GetGUIThreadInfo(threadId, ref info) || info.Caret == IntPtr.Zero)
            {
                return false;
            }

            if (info.CaretRect.Bottom <= info.CaretRect.Top && info.CaretRect.Right <= info.CaretRect.Left)
            {
                return false;
            }

            return !requireBlinking || (info.Flags & GuiCaretBlinking) != 0;
        }

        private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

        /// <summary>
        /// The field order and types follow the Win32 GUITHREADINFO layout that GetGUIThreadInfo
        /// fills in place.
        /// </summary>
        private struct GuiThreadInfo
        {
            public int Size;
            public uint Flags;
            public IntPtr Active;
            public IntPtr Focus;
            public IntPtr Capture;
            public IntPtr MenuOwner;
            public IntPtr MoveSize;
            public IntPtr Caret;
            public Rect CaretRect;
        }

        /// <summary>
        /// Mirrors the Win32 RECT layout: left, top, right and bottom edges in pixels.
        /// </summary>
        private struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

    internal static class ComHelpers
    {
        /// <summary>
        /// Object id that asks AccessibleObjectFromWindow for the window's native object model
        /// rather than its accessibility object.
        /// </summary>
        private const uint ObjIdNativeOm = 0xFFFFFFF0;

        [DllImport("ole32.dll")]
        private static extern int CLSIDFromProgIDEx(
            [MarshalAs(UnmanagedType.LPWStr)] string progId,
            out Guid classId);

        [DllImport("ole32.dll")]
        private static extern int CLSIDFromProgID(
            [MarshalAs(UnmanagedType.LPWStr)] string progId,
            out Guid classId);

        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(
            ref Guid classId,
            IntPtr reserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object value);

        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(
            IntPtr window,
            uint objectId,
            ref Guid interfaceId,
            [MarshalAs(UnmanagedType.IDispatch)] out object value);

        /// <summary>
        /// Tries CLSIDFromProgIDEx first and falls back to CLSIDFromProgID; a negative HRESULT
        /// means failure. It returns null when the name has no class or no running instance is
        /// registered.
        /// </summary>
        internal static object GetActiveObject(string progId)
        {
            Guid classId;
            int hr = CLSIDFromProgIDEx(progId, out classId);

            if (hr < 0)
            {
                hr = CLSIDFromProgID(progId, out classId);
            }

            if (hr < 0)
            {
                return null;
            }

            object value;
            hr = GetActiveObject(ref classId, IntPtr.Zero, out value);

            return hr >= 0 ? value : null;
        }

        /// <summary>
        /// Requests an IDispatch pointer for the window. A zero handle, a failed HRESULT or any
        /// thrown exception gives null.
        /// </summary>
        internal static object GetOfficeNativeObject(IntPtr window)
        {
            if (window == IntPtr.Zero)
            {
                return null;
            }

            Guid iDispatch = new Guid("00020400-0000-0000-C000-000000000046");

            try
            {
                object value;
                int hr = AccessibleObjectFromWindow(window, ObjIdNativeOm, ref iDispatch, out value);
                return hr >= 0 ? value : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
