/*
 * Subclasses the slide-canvas child windows of a PowerPoint frame window so their messages can be
 * counted for diagnostics. Pointer press and release are also reported through an optional
 * callback. Reconcile brings the attached set in line with the frame's current canvas children.
 * Snapshot copies the counters and attached handles into an immutable object. The subclass
 * callback updates counters with Interlocked and Volatile operations and always forwards each
 * message, so observing never changes how the canvas behaves. Dispose removes every remaining
 * subclass.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using AlvoMex.PptAddIn.Native;

namespace AlvoMex.PptAddIn.Core {
    internal sealed class PowerPointCanvasMessageObserver : IDisposable {
        private static readonly UIntPtr SubclassId = new UIntPtr(0x434C534Cu);

        /// <summary>
        /// Held in a field so the delegate stays alive while native code holds its pointer, and so
        /// RemoveWindowSubclass receives the same procedure that was installed.
        /// </summary>
        private readonly NativeMethods.SubclassProc subclassProc;
        /// <summary>
        /// Receives true on a pointer press or double-click and false on release; it runs inside
        /// the window procedure on the canvas's thread.
        /// </summary>
        private readonly Action<bool> pointerBoundaryChanged;
        private readonly List<IntPtr> attachedWindows = new List<IntPtr>();
        private int callbackCount;
        private int keyDownCount;
        private int keyUpCount;
        private int characterCount;
        private int pointerDownCount;
        private int pointerUpCount;
        private int attachCount;
        private int detachCount;
        /// <summary>
        /// Stored as int for Volatile.Write; Snapshot reinterprets it as uint.
        /// </summary>
        private int lastMessage;
        private int lastVirtualKey;
        private long lastMessageUtcTicks;
        private int disposed;

        public PowerPointCanvasMessageObserver(Action<bool> pointerBoundaryChanged = null) {
            this.pointerBoundaryChanged = pointerBoundaryChanged;
            subclassProc = WindowSubclassCallback;
        }

        /// <summary>
        /// Call repeatedly as windows come and go; after Dispose it does nothing.
        /// </summary>
        public void Reconcile(IntPtr powerPointFrame) {
            if (Volatile.Read(ref disposed) != 0)
                return;

            List<IntPtr> candidates = EnumerateCanvasWindows(powerPointFrame);
            // Walks backwards so RemoveAt does not shift entries not yet visited. For example,
            // with A and B attached and B and C found, A is detached and then C is attached.
            for (int index = attachedWindows.Count - 1; index >= 0; index--) {
                IntPtr hwnd = attachedWindows[index];
                if (NativeMethods.IsWindow(hwnd) && candidates.Contains(hwnd))
                    continue;
                // A destroyed window has already lost its subclass, so it is only dropped from the
                // list.
                if (NativeMethods.IsWindow(hwnd))
                    NativeMethods.RemoveWindowSubclass(hwnd, subclassProc, SubclassId);
                attachedWindows.RemoveAt(index);
                Interlocked.Increment(ref detachCount);
            }

            foreach (IntPtr hwnd in candidates) {
                if (attachedWindows.Contains(hwnd))
                    continue;
                // A failed attach is logged with the Win32 error and left out of the list, so the
                // next Reconcile tries it again.
                if (!NativeMethods.SetWindowSubclass(hwnd, subclassProc, SubclassId, UIntPtr.Zero)) {
                    AddInLog.Write("shortcut canvas observer attach failed. hwnd=" + Hex(hwnd) +
                        " win32=" + Marshal.GetLastWin32Error());
                    continue;
                }
                attachedWindows.Add(hwnd);
                Interlocked.Increment(ref attachCount);
                AddInLog.Write("shortcut canvas observer attached. hwnd=" + Hex(hwnd) +
                    " class=" + GetClassName(hwnd));
            }
        }

        public PowerPointCanvasMessageSnapshot Snapshot() {
            // Copies the handles so later Reconcile calls cannot change the array the snapshot
            // holds.
            IntPtr[] windows = new IntPtr[attachedWindows.Count];
            attachedWindows.CopyTo(windows);
            return new PowerPointCanvasMessageSnapshot(
                windows,
                Volatile.Read(ref callbackCount),
                Volatile.Read(ref keyDownCount),
                Volatile.Read(ref keyUpCount),
                Volatile.Read(ref characterCount),
                Volatile.Read(ref pointerDownCount),
                Volatile.Read(ref pointerUpCount),
                Volatile.Read(ref attachCount),
                Volatile.Read(ref detachCount),
                unchecked((uint)Volatile.Read(ref lastMessage)),
                Volatile.Read(ref lastVirtualKey),
                Interlocked.Read(ref lastMessageUtcTicks));
        }

        /// <summary>
        /// Runs for every message the subclassed canvas receives, on that window's thread.
        /// </summary>
        private IntPtr WindowSubclassCallback(IntPtr window, uint message, IntPtr wParam, IntPtr lParam,
            UIntPtr subclassId, UIntPtr referenceData) {
            try {
                _ = Interlocked.Increment(ref callbackCount);
                Volatile.Write(ref lastMessage, unchecked((int)message));
                _ = Interlocked.Exchange(ref lastMessageUtcTicks, DateTime.UtcNow.Ticks);
                // The first two codes are counted as key-down, the next two as key-up, and a
                // single code as a character; each records wParam as the last key.
                if (message == 0x0100u || message == 0x0104u) {
                    _ = Interlocked.Increment(ref keyDownCount);
                    Volatile.Write(ref lastVirtualKey, wParam.ToInt32());
                } else if (message == 0x0101u || message == 0x0105u) {
                    _ = Interlocked.Increment(ref keyUpCount);
                    Volatile.Write(ref lastVirtualKey, wParam.ToInt32());
                } else if (message == 0x0102u) {
                    _ = Interlocked.Increment(ref characterCount);
                    Volatile.Write(ref lastVirtualKey, wParam.ToInt32());
                }
                // A double-click message is counted as a press as well, so press and release
                // notifications stay paired.
                if (message == 0x0201u || message == 0x0203u) {
                    _ = Interlocked.Increment(ref pointerDownCount);
                    pointerBoundaryChanged?.Invoke(true);
                } else if (message == 0x0202u) {
                    _ = Interlocked.Increment(ref pointerUpCount);
                    pointerBoundaryChanged?.Invoke(false);
                }
            } catch {
                // The slide canvas must keep receiving messages even if diagnostics fail.
            }
            // Called outside the try, so every message continues to the next handler even when
            // counting throws.
            return NativeMethods.DefSubclassProc(window, message, wParam, lParam);
        }

        private static List<IntPtr> EnumerateCanvasWindows(IntPtr frame) {
            List<IntPtr> windows = new List<IntPtr>();
            if (frame == IntPtr.Zero || !NativeMethods.IsWindow(frame))
                return windows;

            // The callback returns true so enumeration continues through every child window of the
            // frame.
            _ = NativeMethods.EnumChildWindows(frame, (window, parameter) => {
                if (IsCanvasWindow(window))
                    windows.Add(window);
                return true;
            }, IntPtr.Zero);
            // Sorting by handle value makes the order stable from one call to the next.
            windows.Sort((left, right) => left.ToInt64().CompareTo(right.ToInt64()));
            return windows;
        }

        private static bool IsCanvasWindow(IntPtr window) {
            return NativeMethods.IsWindow(window) &&
                ShortcutHostWindowPolicy.IsPowerPointSlideCanvas(GetClassName(window));
        }

        private static string GetClassName(IntPtr window) {
            // Reads at most 128 characters; when the call fails, the result is an empty string
            // rather than null.
            StringBuilder value = new StringBuilder(128);
            return NativeMethods.GetClassName(window, value, value.Capacity) <= 0 ? string.Empty : value.ToString();
        }

        private static string Hex(IntPtr window) {
            // Uppercase hex without padding, for example a handle of 6699 becomes "0x1A2B".
            return "0x" + window.ToInt64().ToString("X");
        }

        public void Dispose() {
            // The exchange makes a second Dispose a no-op and stops later Reconcile calls.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
                return;
            foreach (IntPtr hwnd in attachedWindows) {
                // Only live windows are counted as detached; handles already destroyed are just
                // cleared.
                if (NativeMethods.IsWindow(hwnd)) {
                    NativeMethods.RemoveWindowSubclass(hwnd, subclassProc, SubclassId);
                    Interlocked.Increment(ref detachCount);
                }
            }
            attachedWindows.Clear();
        }
    }

    /// <summary>
    /// Holds the values copied out by a single Snapshot call; the setters are private, so the
    /// object does not change after construction.
    /// </summary>
    internal sealed class PowerPointCanvasMessageSnapshot {
        public PowerPointCanvasMessageSnapshot(
            IntPtr[] windows,
            int callbackCount,
            int keyDownCount,
            int keyUpCount,
            int characterCount,
            int pointerDownCount,
            int pointerUpCount,
            int attachCount,
            int detachCount,
            uint lastMessage,
            int lastVirtualKey,
            long lastMessageUtcTicks) {
            // A null array becomes an empty one, so Windows is never null.
            Windows = windows ?? new IntPtr[0];
            CallbackCount = callbackCount;
            KeyDownCount = keyDownCount;
            KeyUpCount = keyUpCount;
            CharacterCount = characterCount;
            PointerDownCount = pointerDownCount;
            PointerUpCount = pointerUpCount;
            AttachCount = attachCount;
            DetachCount = detachCount;
            LastMessage = lastMessage;
            LastVirtualKey = lastVirtualKey;
            LastMessageUtcTicks = lastMessageUtcTicks;
        }

        public IntPtr[] Windows { get; private set; }
        public int CallbackCount { get; private set; }
        public int KeyDownCount { get; private set; }
        public int KeyUpCount { get; private set; }
        public int CharacterCount { get; private set; }
        public int PointerDownCount { get; private set; }
        public int PointerUpCount { get; private set; }
        public int AttachCount { get; private set; }
        public int DetachCount { get; private set; }
        public uint LastMessage { get; private set; }
        public int LastVirtualKey { get; private set; }
        public long LastMessageUtcTicks { get; private set; }
    }
}
