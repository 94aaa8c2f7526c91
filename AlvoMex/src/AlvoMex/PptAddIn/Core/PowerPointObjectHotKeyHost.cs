/*
 * Registers keyboard shortcuts as system hotkeys on a hidden window and routes them back to the
 * add-in while command capture is on. Register and UnregisterAll only record the wanted key set.
 * ApplyRequestedRegistration then makes the actual RegisterHotKey and UnregisterHotKey calls, and
 * only on the thread that created the window; other threads post a private message to reach it.
 * Lock-free lookup tables of registered and recently retired key combinations let IsRegistered
 * answer from any thread. When a hotkey fires after capture has ended, or focus moves to an
 * unsupported window, the hotkeys are dropped. In the first case the key chord is also resent as
 * synthesized input.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AlvoMex.PptAddIn.Native;

namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// Owns HWND-scoped UI shortcuts while they are waiting to become active.
    /// Callers unregister every candidate during the short command-capture
    /// phase and replay a keyboard sequence with a private input marker if
    /// capture ends without running this add-in's command.
    /// </summary>
    internal sealed class PowerPointObjectHotKeyHost : NativeWindow, IDisposable
    {
        /// <summary>
        /// Hotkey ids are handed out from this value upward, one per successful registration. If
        /// the second of three keys fails, the third gets FirstHotKeyId + 1.
        /// </summary>
        private const int FirstHotKeyId = 0x5100;
        private const uint ModifierAlt = 0x0001;
        private const uint ModifierControl = 0x0002;
        private const uint ModifierShift = 0x0004;
        private const uint KeyEventKeyUp = 0x0002;
        private const uint InputKeyboard = 1;
        /// <summary>
        /// Stamped into the extra info of every synthesized key event so those events can be told
        /// apart from real typing. On 32-bit processes only its low 32 bits are kept.
        /// </summary>
        private const ulong ReplayMarker = 4849342485867154265UL;
        /// <summary>
        /// Private messages posted to this window so the work runs on the owner thread's message
        /// loop.
        /// </summary>
        private const uint ApplyRegistrationMessage = 0x8146;
        private const uint SupportedForegroundMessage = 0x8147;
        private const uint EventSystemForeground = 3;
        private const uint AncestorRoot = 2;
        private const int WmHotKey = 0x0312;

        /// <summary>
        /// Invoked with the normalized key data when a registered hotkey fires while capture is on.
        /// </summary>
        private readonly Action<Keys> hotKeyPressed;
        private readonly Action supportedForegroundObserved;
        /// <summary>
        /// Environment.TickCount at the moment the published masks were last moved to the retired
        /// table; the policy compares it with the current tick.
        /// </summary>
        private int retiredRegistrationTick;
        /// <summary>
        /// Held in a field so the delegate handed to SetWinEventHook stays alive for as long as
        /// native code can call it.
        /// </summary>
        private readonly NativeMethods.WinEventDelegate foregroundEventProc;
        /// <summary>
        /// Thread that created the window; hotkeys are only registered and unregistered from this
        /// thread.
        /// </summary>
        private readonly uint ownerThreadId;
        private IntPtr foregroundEventHook;
        private IntPtr powerPointFrame;
        private int hitCount;
        private int registrationGeneration;
        private int registrationFailureCount;
        private int replayCount;
        /// <summary>
        /// Capture flag stored as 0 or 1 so it can be swapped with Interlocked.
        /// </summary>
        private int commandCaptureEnabled;
        /// <summary>
        /// Set to 1 when capture ends and cleared when the owner thread next applies the requested
        /// registration.
        /// </summary>
        private int ownerThreadUnregistrationPending;
        private int disposed;
        private readonly object registrationSync = new object();
        /// <summary>
        /// Maps the hotkey id delivered in WM_HOTKEY's wParam back to its normalized key data;
        /// guarded by registrationSync.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, Keys> keyDataById =
            new System.Collections.Generic.Dictionary<int, Keys>();
        /// <summary>
        /// Every key the last apply tried, including failures, so an identical request can be
        /// skipped without touching the system hotkeys.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Keys> lastAttemptedKeyData =
            new System.Collections.Generic.HashSet<Keys>();
        private readonly System.Collections.Generic.HashSet<Keys> lastFailedKeyData =
            new System.Collections.Generic.HashSet<Keys>();
        /// <summary>
        /// The latest wanted key set, replaced as a whole by Register and emptied by UnregisterAll
        /// or by ending capture.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Keys> requestedKeyData =
            new System.Collections.Generic.HashSet<Keys>();
        /// <summary>
        /// Published lookup indexed by virtual key 0 to 255, each entry a bitmask over the eight
        /// Ctrl/Alt/Shift combinations. Ctrl+Shift+S sets bit 1 &lt;&lt; 5 = 32 at index 0x53.
        /// Arrays are swapped whole, never edited after publishing, so readers need no lock.
        /// </summary>
        private int[] registeredModifierMasksByVirtualKey = new int[256];
        private int[] registeredHotKeyIds = new int[0];
        /// <summary>
        /// The previous published table, kept briefly so a keystroke that raced the retirement
        /// still counts as owned.
        /// </summary>
        private int[] retiredModifierMasksByVirtualKey = new int[256];

        public PowerPointObjectHotKeyHost(Action<Keys> hotKeyPressed, Action supportedForegroundObserved)
        {
            this.hotKeyPressed = hotKeyPressed;
            this.supportedForegroundObserved = supportedForegroundObserved;
            // The hidden window receives WM_HOTKEY and the private messages, and the calling
            // thread becomes the owner thread.
            CreateHandle(new CreateParams { Caption = string.Empty });
            ownerThreadId = NativeMethods.GetCurrentThreadId();
            foregroundEventProc = OnForegroundChanged;
            // Watches foreground changes in every process and thread; the zero flags request
            // out-of-context callbacks.
            foregroundEventHook = NativeMethods.SetWinEventHook(
                EventSystemForeground,
                EventSystemForeground,
                IntPtr.Zero,
                foregroundEventProc,
                0,
                0,
                0);
        }

        public int RegisteredCount
        {
            get
            {
                lock (registrationSync)
                {
                    // Counts only successful registrations, so it can be below the requested set
                    // size.
                    return keyDataById.Count;
                }
            }
        }

        public int HitCount
        {
            // Counts WM_HOTKEY messages for known ids, including those that ended in a replay.
            get { return Thread.VolatileRead(ref hitCount); }
        }

        public int RegistrationGeneration
        {
            // Advances once per apply that actually rebuilt the registrations.
            get { return Thread.VolatileRead(ref registrationGeneration); }
        }

        public int RegistrationFailureCount
        {
            // Running total of failed RegisterHotKey calls; it is never reset.
            get { return Thread.VolatileRead(ref registrationFailureCount); }
        }

        public int ReplayCount
        {
            get { return Thread.VolatileRead(ref replayCount); }
        }

        public bool CommandCaptureEnabled
        {
            get { return Thread.VolatileRead(ref commandCaptureEnabled) != 0; }
        }

        /// <summary>
        /// Returns whether this host still owns this exact keyboard combination,
        /// or owned it in a recently retired registration.
        /// </summary>
        public bool IsRegistered(Keys keyData)
        {
            // Only the key code and the Ctrl/Alt/Shift flags take part in the lookup.
            Keys normalized = Normalize(keyData);
            int virtualKey = (int)normalized & 0xFFFF;
            int[] modifierMasks = Volatile.Read(ref registeredModifierMasksByVirtualKey);
            // Key codes outside 1 to 255 have no slot in the table.
            if (virtualKey <= 0 || virtualKey >= modifierMasks.Length)
            {
                return false;
            }

            // Picks the one bit for this exact modifier combination, so Ctrl+S does not match
            // Ctrl+Shift+S.
            int modifierMask = 1 << ModifierIndex(normalized);
            if ((Thread.VolatileRead(ref modifierMasks[virtualKey]) & modifierMask) != 0)
            {
                return true;
            }

            // The retired table is consulted only while the policy judges the retirement recent.
            if (!ShortcutInvocationReliabilityPolicy.IsRecentRetiredObjectHotKey(
                Thread.VolatileRead(ref retiredRegistrationTick),
                Environment.TickCount))
            {
                return false;
            }
            int[] retiredMasks = Volatile.Read(ref retiredModifierMasksByVirtualKey);
            return virtualKey < retiredMasks.Length
                && (Thread.VolatileRead(ref retiredMasks[virtualKey]) & modifierMask) != 0;
        }

        public void SetCommandCaptureEnabled(bool enabled)
        {
            int value = enabled ? 1 : 0;
            // Exchange returns the old value, so changed is true only on an actual transition.
            bool changed = Interlocked.Exchange(ref commandCaptureEnabled, value) != value;
            if (enabled)
            {
                // Enabling alone registers nothing; hotkeys appear once Register supplies
                // definitions.
                return;
            }

            if (changed)
            {
                // Clear the published filter before requesting owner-thread removal.
                RetirePublishedHotKeyOwnership();
                // Marks the removal as owed so the owner thread can finish it via
                // CompletePendingUnregistrationOnOwnerThread even before the posted message is
                // processed.
                Volatile.Write(ref ownerThreadUnregistrationPending, 1);
            }

            // Apply immediately (or via its message) so it cannot leave stale
            // hotkeys installed.
            ApplyRegistrationOnOwnerThread();
        }

        /// <summary>
        /// Removes any registration left pending after capture has ended.
        /// Only runs on the owner thread.
        /// </summary>
        public void CompletePendingUnregistrationOnOwnerThread()
        {
            // Does nothing if capture has been switched back on, nothing is owed, or the call
            // comes from another thread.
            if (CommandCaptureEnabled
                || Thread.VolatileRead(ref ownerThreadUnregistrationPending) == 0
                || NativeMethods.GetCurrentThreadId() != ownerThreadId)
            {
                return;
            }

            ApplyRequestedRegistration();
        }

        public string LastRegistrationFailureKeys
        {
            get
            {
                lock (registrationSync)
                {
                    // Sorted by numeric key value and joined with "|"; an empty string means the
                    // last apply had no failures.
                    List<Keys> failures = new List<Keys>(lastFailedKeyData);
                    failures.Sort(delegate(Keys left, Keys right)
                    {
                        return ((int)left).CompareTo((int)right);
                    });
                    List<string> names = new List<string>();
                    foreach (Keys keyData in failures)
                    {
                        names.Add(keyData.ToString());
                    }
                    return string.Join("|", names.ToArray());
                }
            }
        }

        public void Register(IEnumerable<ShortcutRuntimeDefinition> definitions)
        {
            // Ignored after disposal or when the window handle is gone.
            if (Thread.VolatileRead(ref disposed) != 0 || Handle == IntPtr.Zero)
            {
                return;
            }

            // Capture may end while a hook callback waits for this lock. A
            // stale definition arriving afterward must not install a long-lived
            // system-wide hotkey outside the bounded capture window.
            if (!CommandCaptureEnabled)
            {
                return;
            }

            lock (registrationSync)
            {
                // Checked again under the lock because capture can end between the first check and
                // acquiring it.
                if (!CommandCaptureEnabled)
                {
                    return;
                }

                // Registration is a retained set of normalized key data. A single
                // owner-thread message applies additions/removals together.
                HashSet<Keys> desired = new HashSet<Keys>();
                List<Keys> ordered = new List<Keys>();
                if (definitions != null)
                {
                    foreach (ShortcutRuntimeDefinition definition in definitions)
                    {
                        // Null and disabled definitions contribute nothing.
                        if (definition == null || !definition.Enabled)
                        {
                            continue;
                        }
                        Keys normalized = Normalize(definition.KeyData);
                        // Entries with no key code, such as a bare modifier, are skipped, and
                        // duplicates that normalize to the same value are kept once.
                        if ((normalized & Keys.KeyCode) != Keys.None && desired.Add(normalized))
                        {
                            ordered.Add(normalized);
                        }
                    }
                }
                ordered.Sort(delegate(Keys left, Keys right)
                {
                    return ((int)left).CompareTo((int)right);
                });
                // The request is replaced wholesale, so keys missing from this call are removed on
                // the next apply.
                requestedKeyData.Clear();
                foreach (Keys keyData in ordered)
                {
                    requestedKeyData.Add(keyData);
                }
            }

            // Called outside the lock because it may apply immediately, and
            // ApplyRequestedRegistration takes registrationSync itself.
            ApplyRegistrationOnOwnerThread();
        }

        /// <summary>
        /// Order-insensitive set comparison with the last attempt; callers hold registrationSync.
        /// </summary>
        private bool MatchesLastAttempt(List<Keys> desired)
        {
            if (desired == null || desired.Count != lastAttemptedKeyData.Count)
            {
                return false;
            }
            foreach (Keys keyData in desired)
            {
                if (!lastAttemptedKeyData.Contains(keyData))
                {
                    return false;
                }
            }
            return true;
        }

        public void UnregisterAll()
        {
            lock (registrationSync)
            {
                // Only the request is cleared here; the system hotkeys go away when the owner
                // thread applies it.
                requestedKeyData.Clear();
            }
            ApplyRegistrationOnOwnerThread();
        }

        public void SetPowerPointFrame(IntPtr frame)
        {
            powerPointFrame = frame;
        }

        /// <summary>
        /// Releases every host-owned hotkey used for candidate capture and then
        /// synthesizes one ordered Ctrl/Shift/Alt chord. Private extra info lets
        /// the low-level hook ignore the replayed input.
        /// </summary>
        public void Replay(Keys keyData)
        {
            // Our own hotkeys are released first so the synthesized chord is not caught by this
            // host again. From the owner thread this happens immediately.
            UnregisterAll();
            // Takes the low 16 bits, the same key-code portion used for registration.
            ushort virtualKey = (ushort)((int)keyData & 0xFFFF);
            if (virtualKey == 0)
            {
                return;
            }

            // Builds the sequence with modifiers pressed as Ctrl, Shift, Alt and released in
            // reverse. Ctrl+Shift+S gives six events: Ctrl down, Shift down, S down, S up, Shift
            // up, Ctrl up.
            List<NativeMethods.Input> inputs = new List<NativeMethods.Input>();
            AppendModifierInputs(inputs, keyData, false);
            inputs.Add(KeyboardInput(virtualKey, false));
            inputs.Add(KeyboardInput(virtualKey, true));
            AppendModifierInputs(inputs, keyData, true);
            // The replay is counted only when SendInput reports every event inserted.
            if (NativeMethods.SendInput(
                    (uint)inputs.Count,
                    inputs.ToArray(),
                    Marshal.SizeOf(typeof(NativeMethods.Input))) == inputs.Count)
            {
                Interlocked.Increment(ref replayCount);
            }
        }

        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            if (message.Msg == ApplyRegistrationMessage)
            {
                // Runs the deferred apply requested from another thread.
                ApplyRequestedRegistration();
                return;
            }

            if (message.Msg == SupportedForegroundMessage)
            {
                // Raised here, not inside the WinEvent callback, so the observer runs from the
                // window's message loop.
                if (Thread.VolatileRead(ref disposed) == 0 && supportedForegroundObserved != null)
                {
                    supportedForegroundObserved();
                }
                return;
            }

            if (message.Msg == WmHotKey)
            {
                Keys keyData;
                lock (registrationSync)
                {
                    // WParam carries the hotkey id; ids not in the map are passed to default
                    // processing.
                    if (!keyDataById.TryGetValue(message.WParam.ToInt32(), out keyData))
                    {
                        base.WndProc(ref message);
                        return;
                    }
                }

                Interlocked.Increment(ref hitCount);
                if (!CommandCaptureEnabled)
                {
                    // Once candidate mode ends, consume the host command and send
                    // the original key sequence through PowerPoint's normal route.
                    Replay(keyData);
                    return;
                }

                // While capture is on, the key press is consumed and handed to the add-in callback
                // instead of reaching the focused window.
                if (hotKeyPressed != null)
                {
                    hotKeyPressed(keyData);
                }
                return;
            }
            base.WndProc(ref message);
        }

        private void OnForegroundChanged(
            IntPtr hook,
            uint eventType,
            IntPtr window,
            int objectId,
            int childId,
            uint threadId,
            uint time)
        {
            // Returns early once disposal has begun, so no unregistration or post follows Dispose.
            if (eventType != EventSystemForeground
                || Thread.VolatileRead(ref disposed) != 0)
            {
                return;
            }
            // Judges the top-level root rather than the child control that gained focus; if no
            // ancestor is returned the window itself is used.
            IntPtr root = NativeMethods.GetAncestor(window, AncestorRoot);
            if (root == IntPtr.Zero)
            {
                root = window;
            }
            if (!IsSupportedPowerPointHost(root))
            {
                // Any unsupported foreground window drops all hotkeys; capture itself stays as it
                // was.
                UnregisterAll();
                return;
            }
            NativeMethods.PostMessage(
                Handle,
                SupportedForegroundMessage,
                IntPtr.Zero,
                IntPtr.Zero);
        }

        private bool IsSupportedPowerPointHost(IntPtr root)
        {
            // Nothing is supported until SetPowerPointFrame has supplied a frame.
            if (root == IntPtr.Zero || powerPointFrame == IntPtr.Zero)
            {
                return false;
            }

            uint powerPointProcessId;
            NativeMethods.GetWindowThreadProcessId(powerPointFrame, out powerPointProcessId);
            uint foregroundProcessId;
            NativeMethods.GetWindowThreadProcessId(root, out foregroundProcessId);
            // A zero process id means the frame lookup failed. A root from any other process is
            // rejected before its class or title is read.
            if (powerPointProcessId == 0 || foregroundProcessId != powerPointProcessId)
            {
                return false;
            }

            // Class name and title are read into 256-character buffers and judged, together with
            // visibility, minimized state and bounds, by ShortcutHostWindowPolicy.
            StringBuilder className = new StringBuilder(256);
            StringBuilder title = new StringBuilder(256);
            NativeMethods.GetClassName(root, className, className.Capacity);
            NativeMethods.GetWindowText(root, title, title.Capacity);
            NativeMethods.RECT bounds;
            bool hasUsableBounds = NativeMethods.GetWindowRect(root, out bounds)
                && ShortcutHostWindowPolicy.HasUsableWindowBounds(
                    bounds.Left,
                    bounds.Top,
                    bounds.Right,
                    bounds.Bottom);
            return ShortcutHostWindowPolicy.IsSupportedWindow(
                className.ToString(),
                title.ToString(),
                NativeMethods.IsWindowVisible(root),
                NativeMethods.IsIconic(root),
                hasUsableBounds);
        }

        /// <summary>
        /// Callers hold registrationSync. The flags decide whether the published lookup and the
        /// last-attempt set are reset along with the system hotkeys and the id map.
        /// </summary>
        private void UnregisterAllLocked(bool clearAttemptedSet, bool clearPublishedRegistrations)
        {
            if (Handle != IntPtr.Zero)
            {
                foreach (int id in keyDataById.Keys)
                {
                    NativeMethods.UnregisterHotKey(Handle, id);
                }
            }
            keyDataById.Clear();
            if (clearPublishedRegistrations)
            {
                Volatile.Write(ref registeredModifierMasksByVirtualKey, new int[256]);
            }
            if (clearAttemptedSet)
            {
                lastAttemptedKeyData.Clear();
            }
        }

        private void ApplyRegistrationOnOwnerThread()
        {
            if (Thread.VolatileRead(ref disposed) != 0 || Handle == IntPtr.Zero)
            {
                return;
            }
            // Off-thread callers only post a message; the apply then runs when the owner thread's
            // loop handles it.
            if (NativeMethods.GetCurrentThreadId() != ownerThreadId)
            {
                // Never let another thread update the hotkeys directly.
                NativeMethods.PostMessage(
                    Handle,
                    ApplyRegistrationMessage,
                    IntPtr.Zero,
                    IntPtr.Zero);
                return;
            }
            ApplyRequestedRegistration();
        }

        /// <summary>
        /// Rebuilds the system hotkeys from requestedKeyData on the owner thread, publishing a
        /// fresh lookup table and retiring the old one.
        /// </summary>
        private void ApplyRequestedRegistration()
        {
            if (Thread.VolatileRead(ref disposed) != 0
                || NativeMethods.GetCurrentThreadId() != ownerThreadId)
            {
                return;
            }

            // Cleared before the lock so a new pending request set during this apply remains
            // visible afterward.
            Interlocked.Exchange(ref ownerThreadUnregistrationPending, 0);
            lock (registrationSync)
            {
                // A stale queued registration message may arrive after capture
                // has been disabled. Drop its request.
                if (!CommandCaptureEnabled)
                {
                    requestedKeyData.Clear();
                }

                List<Keys> desired = new List<Keys>(requestedKeyData);
                // Sorting fixes the registration order, and with it id assignment, for a given
                // set.
                desired.Sort(delegate(Keys left, Keys right)
                {
                    return ((int)left).CompareTo((int)right);
                });
                // An identical set was already attempted, so the same registrations and failures
                // are kept.
                if (MatchesLastAttempt(desired))
                {
                    return;
                }

                UnregisterAllLocked(false, false);
                lastAttemptedKeyData.Clear();
                lastFailedKeyData.Clear();
                // Snapshot of the table readers currently see, retired below if it held anything.
                int[] previousMasks = Volatile.Read(ref registeredModifierMasksByVirtualKey);
                int[] nextMasks = new int[256];
                List<int> registeredIds = new List<int>();
                int nextId = FirstHotKeyId;
                foreach (Keys keyData in desired)
                {
                    lastAttemptedKeyData.Add(keyData);
                    if (NativeMethods.RegisterHotKey(
                            Handle,
                            nextId,
                            ToNativeModifiers(keyData),
                            (uint)((int)keyData & 0xFFFF)))
                    {
                        // The key is recorded in the id map and lookup table only when
                        // registration succeeds; failed keys keep no id.
                        keyDataById[nextId] = keyData;
                        registeredIds.Add(nextId);
                        int virtualKey = (int)keyData & 0xFFFF;
                        if (virtualKey > 0 && virtualKey < nextMasks.Length)
                        {
                            int keyBit = 1 << ModifierIndex(keyData);
                            nextMasks[virtualKey] |= keyBit;
                        }
                        nextId++;
                    }
                    else
                    {
                        lastFailedKeyData.Add(keyData);
                        Interlocked.Increment(ref registrationFailureCount);
                    }
                }

                // An empty previous table is not retired, so a retirement already made by
                // RetirePublishedHotKeyOwnership is not overwritten with nothing.
                if (HasRegisteredHotKeys(previousMasks))
                {
                    Volatile.Write(ref retiredModifierMasksByVirtualKey, previousMasks);
                    Volatile.Write(ref retiredRegistrationTick, Environment.TickCount);
                }

                // Capture may have ended on another thread during the loop; the new registrations
                // are then undone and an empty table is published.
                if (!CommandCaptureEnabled)
                {
                    foreach (int id in registeredIds)
                    {
                        NativeMethods.UnregisterHotKey(Handle, id);
                    }
                    keyDataById.Clear();
                    requestedKeyData.Clear();
                    lastAttemptedKeyData.Clear();
                    nextMasks = new int[256];
                    registeredIds.Clear();
                }

                Volatile.Write(ref registeredHotKeyIds, registeredIds.ToArray());
                Volatile.Write(ref registeredModifierMasksByVirtualKey, nextMasks);
                // Incremented under the lock after both tables are published.
                Interlocked.Increment(ref registrationGeneration);
            }
        }

        /// <summary>
        /// Readers immediately see an empty table, while the old one stays visible as retired for
        /// the recent window.
        /// </summary>
        private void RetirePublishedHotKeyOwnership()
        {
            int[] previous = Interlocked.Exchange(
                ref registeredModifierMasksByVirtualKey,
                new int[256]);
            Volatile.Write(ref retiredModifierMasksByVirtualKey, previous);
            Volatile.Write(ref retiredRegistrationTick, Environment.TickCount);
        }

        /// <summary>
        /// Keeps the key code and Ctrl/Alt/Shift, dropping every other modifier bit. Equal chords
        /// therefore compare equal in the sets and map.
        /// </summary>
        private static Keys Normalize(Keys keyData)
        {
            Keys normalized = keyData & Keys.KeyCode;
            if ((keyData & Keys.Control) == Keys.Control)
            {
                normalized |= Keys.Control;
            }
            if ((keyData & Keys.Alt) == Keys.Alt)
            {
                normalized |= Keys.Alt;
            }
            if ((keyData & Keys.Shift) == Keys.Shift)
            {
                normalized |= Keys.Shift;
            }
            return normalized;
        }

        /// <summary>
        /// Encodes the modifiers as Control = 1, Alt = 2, Shift = 4, giving 0 to 7. Ctrl+Alt is 3
        /// and selects bit 1 &lt;&lt; 3 = 8 in a mask entry.
        /// </summary>
        private static int ModifierIndex(Keys keyData)
        {
            int index = 0;
            if ((keyData & Keys.Control) == Keys.Control)
            {
                index |= 1;
            }
            if ((keyData & Keys.Alt) == Keys.Alt)
            {
                index |= 2;
            }
            if ((keyData & Keys.Shift) == Keys.Shift)
            {
                index |= 4;
            }
            return index;
        }

        /// <summary>
        /// Scans every entry because any nonzero mask means at least one chord was registered.
        /// </summary>
        private static bool HasRegisteredHotKeys(int[] masks)
        {
            if (masks == null)
            {
                return false;
            }
            for (int index = 0; index < masks.Length; index++)
            {
                if (Thread.VolatileRead(ref masks[index]) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Translates the modifier flags to the RegisterHotKey modifier bits declared above.
        /// </summary>
        private static uint ToNativeModifiers(Keys keyData)
        {
            uint modifiers = 0;
            if ((keyData & Keys.Alt) == Keys.Alt)
            {
                modifiers |= ModifierAlt;
            }
            if ((keyData & Keys.Control) == Keys.Control)
            {
                modifiers |= ModifierControl;
            }
            if ((keyData & Keys.Shift) == Keys.Shift)
            {
                modifiers |= ModifierShift;
            }
            return modifiers;
        }

        /// <summary>
        /// Builds a single key-down or key-up event for the given virtual key, carrying
        /// ReplayMarker in its extra info.
        /// </summary>
        private static NativeMethods.Input KeyboardInput(ushort key, bool keyUp)
        {
            return new NativeMethods.Input
            {
                Type = InputKeyboard,
                Data = new NativeMethods.InputUnion
                {
                    Keyboard = new NativeMethods.KeyboardInput
                    {
                        VirtualKey = key,
                        Flags = keyUp ? KeyEventKeyUp : 0,
                        ExtraInfo = UIntPtr.Size == 8
                            ? new UIntPtr(ReplayMarker)
                            : new UIntPtr(unchecked((uint)ReplayMarker))
                    }
                }
            };
        }

        /// <summary>
        /// On key-down, adds presses for Ctrl, Shift, then Alt; on key-up, adds releases in reverse
        /// order so the chord unwinds symmetrically.
        /// </summary>
        private static void AppendModifierInputs(
            List<NativeMethods.Input> inputs,
            Keys keyData,
            bool keyUp)
        {
            if (inputs == null)
            {
                return;
            }

            if (!keyUp)
            {
                if ((keyData & Keys.Control) == Keys.Control)
                {
                    inputs.Add(KeyboardInput(0x11, false));
                }
                if ((keyData & Keys.Shift) == Keys.Shift)
                {
                    inputs.Add(KeyboardInput(0x10, false));
                }
                if ((keyData & Keys.Alt) == Keys.Alt)
                {
                    inputs.Add(KeyboardInput(0x12, false));
                }
                return;
            }

            if ((keyData & Keys.Alt) == Keys.Alt)
            {
                inputs.Add(KeyboardInput(0x12, true));
            }
            if ((keyData & Keys.Shift) == Keys.Shift)
            {
                inputs.Add(KeyboardInput(0x10, true));
            }
            if ((keyData & Keys.Control) == Keys.Control)
            {
                inputs.Add(KeyboardInput(0x11, true));
            }
        }

        public void Dispose()
        {
            // Only the first call proceeds; the flag also stops later applies, callbacks and
            // posts.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            lock (registrationSync)
            {
                requestedKeyData.Clear();
                // System hotkeys are released only from the owner thread; from other threads only
                // the request and tables are cleared.
                if (NativeMethods.GetCurrentThreadId() == ownerThreadId)
                {
                    UnregisterAllLocked(true, true);
                }
                Volatile.Write(ref retiredModifierMasksByVirtualKey, new int[256]);
                Volatile.Write(ref retiredRegistrationTick, 0);
                Volatile.Write(ref registeredHotKeyIds, new int[0]);
            }
            // The hook handle is cleared before unhooking so it is released once.
            IntPtr hook = foregroundEventHook;
            foregroundEventHook = IntPtr.Zero;
            if (hook != IntPtr.Zero)
            {
                NativeMethods.UnhookWinEvent(hook);
            }
            if (Handle != IntPtr.Zero)
            {
                DestroyHandle();
            }
        }
    }
}
