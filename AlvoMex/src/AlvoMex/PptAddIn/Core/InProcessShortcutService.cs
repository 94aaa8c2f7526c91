/*
 * Turns the shortcut table into object hotkeys on PowerPoint's frame and decides, key by key,
 * whether to run a command or hand the key back. The constructor loads the shared config and
 * registers. Every public setter changes the config under the sync lock and then calls
 * ApplyRegistration, which recomputes the key set and passes the whole list to the hotkey host.
 * The host calls OnHotKey for each key-down. OnHotKey takes a fresh PowerPoint state snapshot,
 * matches the key, lets the radial gesture and the text-input policy decide, and then replays the
 * key or runs the command through the executor. Each decision and execution is stored in the last*
 * fields, which StatusToJson reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using AlvoMex.PptAddIn.Native;
using AlvoMex.Shortcuts;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// The add-in's keyboard shortcuts inside PowerPoint: the live shortcut table (catalog defaults
    /// overlaid with the shared config), the object hotkeys that carry the keys, and the decision
    /// for each key (the radial panel's Escape, text-input arbitration, the matched command).
    /// Built and used on PowerPoint's UI thread; SetCursorRadialActive and ContainsShortcut may be
    /// called from any thread.
    /// </summary>
    internal sealed class InProcessShortcutService : IDisposable
    {
        /// <summary>Reported for a binding whose hotkey registration failed; the host keeps no Win32 code.</summary>
        private const int RegistrationFailedErrorCode = -1;

        private readonly PowerPointCommandExecutor executor;
        private readonly PptStateService stateService;
        /// <summary>
        /// The live shortcut table; every read and write of it in this class happens under sync.
        /// </summary>
        private readonly ShortcutRuntimeConfig config = new ShortcutRuntimeConfig();
        /// <summary>
        /// Holds whether the radial panel is open. ApplyRegistration reads IsActive to add Escape,
        /// and OnHotKey lets it claim a key before normal matching.
        /// </summary>
        private readonly CursorRadialPanelShortcutGesture cursorRadialGesture = new CursorRadialPanelShortcutGesture();
        private readonly PowerPointObjectHotKeyHost hotKeys;
        /// <summary>
        /// Guards config, requestedKeys and the last* fields. It is released before calls into the
        /// hotkey host and before a command runs.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// PowerPoint's main window handle, read once. The hotkeys are bound to it, and it goes
        /// into every key context.
        /// </summary>
        private readonly IntPtr frame;
        /// <summary>
        /// Id of the thread that built the service, reported as pptThreadId.
        /// </summary>
        private readonly uint uiThreadId;
        /// <summary>
        /// The keys last handed to the host, kept only for the status diagnostics. It stays empty
        /// while the layer is off.
        /// </summary>
        private readonly List<Keys> requestedKeys = new List<Keys>();
        private string registrationCheckedAtUtc = string.Empty;
        /// <summary>
        /// Environment.TickCount stamps; zero means never, which Age reports as -1.
        /// </summary>
        private int lastKeyTick;
        private int lastMatchTick;
        private int lastExecuteTick;
        private int lastDecisionTick;
        private string lastDecisionKey = string.Empty;
        private string lastDecisionAction = string.Empty;
        private string lastDecisionReason = string.Empty;
        private string lastMatchId = string.Empty;
        private string lastExecuteId = string.Empty;
        private bool lastExecuteOk;
        private string lastExecuteError = string.Empty;

        /// <summary>
        /// Order matters: the config is loaded before the host exists, so the first
        /// ApplyRegistration already carries the user's bindings. The host gets OnHotKey for keys
        /// and ApplyRegistration as a second callback.
        /// </summary>
        public InProcessShortcutService(Application app, PowerPointCommandExecutor executor, PptStateService stateService)
        {
            this.executor = executor;
            this.stateService = stateService;
            frame = new IntPtr(app.HWND);
            uiThreadId = NativeMethods.GetCurrentThreadId();
            config.Apply(ShortcutSharedConfigStore.Load());
            hotKeys = new PowerPointObjectHotKeyHost(OnHotKey, ApplyRegistration);
            hotKeys.SetPowerPointFrame(frame);
            ApplyRegistration();
        }

        public bool Enabled
        {
            get { lock (sync) return config.Enabled; }
            // The lock covers only the assignment, so ApplyRegistration runs after it is released
            // and takes the lock again itself.
            set { lock (sync) config.Enabled = value; ApplyRegistration(); }
        }

        public bool AltTakeoverEnabled
        {
            get { lock (sync) return config.AltTakeoverEnabled; }
            set { lock (sync) config.AltTakeoverEnabled = value; ApplyRegistration(); }
        }

        /// <summary>While the radial panel is open its Escape key is taken as well.</summary>
        public void SetCursorRadialActive(bool active)
        {
            cursorRadialGesture.SetActive(active);
            // Closing the panel clears any half-finished gesture press before Escape is dropped
            // from the registration.
            if (!active) cursorRadialGesture.Reset();
            ApplyRegistration();
        }

        public bool ContainsShortcut(string id)
        {
            // Blank ids are rejected without taking the lock.
            if (string.IsNullOrWhiteSpace(id)) return false;
            lock (sync) return config.Contains(id);
        }

        public void SetShortcutEnabled(string id, bool enabled)
        {
            lock (sync) config.SetEnabled(id, enabled);
            ApplyRegistration();
        }

        public void SetShortcutKey(string id, int keyData)
        {
            // keyData is a Windows Forms Keys value: the key code sits in the low bits and the
            // modifier flags above it. For example, Ctrl+Shift+A is 0x30041.
            lock (sync) config.SetKey(id, (Keys)keyData);
            ApplyRegistration();
        }

        /// <summary>
        /// Rebuilds the table from the catalog and the shared config file; false when the file is
        /// missing or of another schema, and the table is then left as it was.
        /// </summary>
        public bool ReloadSharedConfig()
        {
            // Loaded before the lock is taken; null means the file is missing or has another
            // schema.
            ShortcutSharedConfig shared = ShortcutSharedConfigStore.Load();
            if (shared == null) return false;
            lock (sync)
            {
                // Reset comes before Apply so the table is rebuilt from the catalog first, rather
                // than laying the file over earlier in-memory changes.
                config.Reset();
                config.Apply(shared);
            }
            ApplyRegistration();
            return true;
        }

        /// <summary>
        /// The runtime status the shell reads (AddInShortcutRuntimeStatus and the object hotkey
        /// diagnostics), with the given PowerPoint state. Ages are milliseconds, -1 for never.
        /// </summary>
        public string StatusToJson(PptStateSnapshot state)
        {
            // One tick reading serves every age, so the ages are comparable with each other.
            int now = Environment.TickCount;
            List<object> bindings = new List<object>();
            // The host reports failed keys as one '|'-joined string of Keys names, and the lookup
            // below uses keyData.ToString(). Both sides must spell keys the same way, e.g. "A,
            // Control". An empty report yields one empty entry, which matches no key.
            HashSet<string> failed = new HashSet<string>(hotKeys.LastRegistrationFailureKeys.Split('|'), StringComparer.Ordinal);
            Dictionary<string, object> status = new Dictionary<string, object>(StringComparer.Ordinal);
            lock (sync)
            {
                // Each requested key becomes one binding entry. Its errorCode is -1 if its name is
                // in the failure set, else 0.
                foreach (Keys keyData in requestedKeys)
                {
                    bindings.Add(new Dictionary<string, object>
                    {
                        { "keyData", (int)keyData },
                        { "errorCode", failed.Contains(keyData.ToString()) ? RegistrationFailedErrorCode : 0 }
                    });
                }
                status["enabled"] = config.Enabled;
                status["altTakeoverEnabled"] = config.AltTakeoverEnabled;
                status["configuredCount"] = config.Count;
                status["enabledShortcutCount"] = config.EnabledCount;
                status["lastKeyAgeMs"] = Age(lastKeyTick, now);
                status["lastMatchAgeMs"] = Age(lastMatchTick, now);
                status["lastExecuteAgeMs"] = Age(lastExecuteTick, now);
                status["lastDecisionAgeMs"] = Age(lastDecisionTick, now);
                status["lastDecisionKey"] = lastDecisionKey;
                status["lastDecisionAction"] = lastDecisionAction;
                status["lastDecisionReason"] = lastDecisionReason;
                status["lastMatchId"] = lastMatchId;
                status["lastExecuteId"] = lastExecuteId;
                status["lastExecuteOk"] = lastExecuteOk;
                status["lastExecuteError"] = lastExecuteError;
                status["objectHotKeyDiagnostics"] = new Dictionary<string, object>
                {
                    { "checkedAtUtc", registrationCheckedAtUtc },
                    { "bindings", bindings }
                };
            }
            // The host's counters are read outside the lock.
            status["hookInstalled"] = hotKeys.RegisteredCount > 0;
            status["hookType"] = "objectHotKey";
            status["hookTargetReady"] = frame != IntPtr.Zero;
            status["pptHwnd"] = frame.ToInt64().ToString(CultureInfo.InvariantCulture);
            // The unchecked cast turns a thread id above int.MaxValue into a negative number
            // instead of throwing.
            status["pptThreadId"] = unchecked((int)uiThreadId);
            status["pptProcessId"] = Process.GetCurrentProcess().Id;
            status["foreground"] = state != null && state.Foreground;
            // The focus scope here is only PowerPoint or Unknown, chosen by the foreground flag
            // alone.
            status["focusScope"] = state != null && state.Foreground ? FocusScope.PowerPoint.ToString() : FocusScope.Unknown.ToString();
            status["textEditing"] = state != null && state.TextEditing;
            status["panelInputActive"] = state != null && state.PanelInputActive;
            status["ready"] = state != null && state.Ready;
            status["stateHadError"] = state != null && state.Error.Length > 0;
            status["stateError"] = state == null ? string.Empty : state.Error;
            // Reported as a fixed 0.
            status["stateCacheAgeMs"] = 0;
            status["panelContextAgeMs"] = state == null ? -1 : state.PanelContextAgeMs;
            status["activeCommandCount"] = hotKeys.RegisteredCount;
            status["reliabilityPolicyVersion"] = ShortcutInvocationReliabilityPolicy.Version;
            status["registrationFailureCount"] = hotKeys.RegistrationFailureCount;
            status["hitCount"] = hotKeys.HitCount;
            status["replayCount"] = hotKeys.ReplayCount;
            return new JavaScriptSerializer().Serialize(status);
        }

        public void Dispose()
        {
            // Capture is turned off before the host is disposed.
            hotKeys.SetCommandCaptureEnabled(false);
            try
            {
                hotKeys.Dispose();
            }
            catch (InvalidCastException)
            {
                // Mono's X11 driver cannot destroy a window that no Control owns; the hotkeys and
                // hooks are already released by then, and the window goes with its thread.
            }
        }

        /// <summary>
        /// Hotkeys are held while the layer is on: every enabled binding, less the Alt chords when
        /// Alt takeover is off, plus Escape while the radial panel is open.
        /// </summary>
        private void ApplyRegistration()
        {
            // The definitions are built under the lock, but the host is called outside it, so a
            // key callback arriving during registration can still take the lock.
            List<ShortcutRuntimeDefinition> definitions = new List<ShortcutRuntimeDefinition>();
            bool enabled;
            lock (sync)
            {
                enabled = config.Enabled;
                foreach (ShortcutRuntimeDefinition definition in config.GetEnabledDefinitions())
                {
                    // Example: with Alt takeover off, Alt+Q (Keys.Q | Keys.Alt) is skipped while
                    // Ctrl+Q is kept.
                    if (!config.AltTakeoverEnabled && (definition.KeyData & Keys.Alt) == Keys.Alt) continue;
                    definitions.Add(definition);
                }
                if (cursorRadialGesture.IsActive)
                {
                    // The Escape entry is synthetic and uses the gesture's command id. It is added
                    // even when a configured binding also uses Escape.
                    definitions.Add(new ShortcutRuntimeDefinition { Id = CursorRadialPanelShortcutGesture.CommandId, KeyData = Keys.Escape, Enabled = true });
                }
                requestedKeys.Clear();
                // When the layer is off, requestedKeys stays empty and the host unregisters
                // everything, although definitions were still built.
                if (enabled)
                {
                    foreach (ShortcutRuntimeDefinition definition in definitions) requestedKeys.Add(definition.KeyData);
                }
                registrationCheckedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
            hotKeys.SetCommandCaptureEnabled(enabled);
            if (enabled) hotKeys.Register(definitions);
            else hotKeys.UnregisterAll();
        }

        /// <summary>
        /// A hotkey arrives as one key-down. The radial gesture sees it first; then the text-input
        /// policy may hand the key back to PowerPoint (it is replayed); otherwise the matched
        /// command runs.
        /// </summary>
        private void OnHotKey(Keys keyData)
        {
            int now = Environment.TickCount;
            // Splits, e.g., Ctrl+Shift+F (0x30046) into key code F (0x46) and modifiers 0x30000.
            Keys keyCode = keyData & Keys.KeyCode;
            Keys modifiers = keyData & Keys.Modifiers;
            // Hotkeys arrive on the UI thread, where Snapshot must run, so each key is judged
            // against the current text-editing and panel state.
            PptStateSnapshot state = stateService.Snapshot();
            bool alt = (modifiers & Keys.Alt) == Keys.Alt;
            // The three Alt arguments all carry the same single Alt flag; the true/false pair is
            // passed as fixed values.
            ShortcutKeyContext context = new ShortcutKeyContext(keyCode, keyData, modifiers, true, false, alt, alt, alt,
                state.Ready, state.TextEditing, state.PanelInputActive, frame);
            ShortcutDecision decision;
            ShortcutRuntimeDefinition definition = null;
            bool matched;
            lock (sync)
            {
                lastKeyTick = now;
                // Only the table lookup is done under the lock. The match is taken before the
                // gesture sees the key, so the policy has matched and definition ready.
                matched = config.TryMatch(keyData, out definition);
            }
            // When the gesture claims the key, its decision stands and the text-input policy is
            // skipped.
            if (!cursorRadialGesture.TryHandle(context, out decision))
            {
                // Text input counts as active while text is edited or the panel takes typing. A
                // match whose scope is TextEditingAllowed is weighed separately, as is a key the
                // radial gesture owns.
                bool passThrough = ShortcutTextInputArbitrationPolicy.ShouldPassThrough(
                    state.TextEditing || state.PanelInputActive,
                    state.PanelInputActive,
                    state.TextEditing,
                    false,
                    true,
                    matched,
                    matched && definition.InputScope == ShortcutInputScope.TextEditingAllowed,
                    false,
                    cursorRadialGesture.OwnsKeyStream(keyCode));
                // There are three outcomes: no match passes with "no_match"; a match the policy
                // hands back passes with "text_input"; anything else executes with "hotkey_match".
                decision = !matched
                    ? ShortcutDecision.PassThrough("no_match")
                    : passThrough ? ShortcutDecision.PassThrough("text_input") : ShortcutDecision.Execute(definition.Id, "hotkey_match");
            }
            // After the user's emergency stop (SyvaRix.exe --stop-shortcuts) no shortcut runs: the key goes back to PowerPoint.
            if (decision.Action == ShortcutDecisionAction.ExecuteCommand && ShortcutSessionGate.IsSuspended)
                decision = ShortcutDecision.PassThrough("user_stopped");
            // A hotkey brings no key-up, so the gesture's press is closed at once.
            cursorRadialGesture.Reset();
            // Recorded before the replay or command, so the status shows this key even while a
            // long command runs.
            RecordDecision(keyData, decision, now);
            // The hotkey took the key from PowerPoint, so a pass-through must send it again. Any
            // other action replays nothing.
            if (decision.Action == ShortcutDecisionAction.PassThrough) hotKeys.Replay(keyData);
            if (decision.Action == ShortcutDecisionAction.ExecuteCommand) Execute(decision.CommandId);
        }

        private void Execute(string commandId)
        {
            bool ok;
            string error = string.Empty;
            try
            {
                // The command runs outside the lock. A false result becomes "execute_failed"; an
                // exception becomes its type name and is logged.
                ok = executor.ExecuteShortcut(commandId);
                if (!ok) error = "execute_failed";
            }
            catch (Exception ex)
            {
                ok = false;
                error = ex.GetType().Name;
                AddInLog.Write("shortcut execute failed. id=" + commandId + " error=" + error);
            }
            lock (sync)
            {
                // Stamped after the command returns, so lastExecuteAgeMs counts from completion.
                lastExecuteTick = Environment.TickCount;
                lastExecuteId = commandId;
                lastExecuteOk = ok;
                lastExecuteError = error;
            }
        }

        private void RecordDecision(Keys keyData, ShortcutDecision decision, int now)
        {
            lock (sync)
            {
                lastDecisionTick = now;
                lastDecisionKey = keyData.ToString();
                lastDecisionAction = decision.Action.ToString();
                lastDecisionReason = decision.Reason;
                // Only executed decisions count as matches. A matched key handed back as text
                // input leaves lastMatchTick and lastMatchId unchanged.
                if (decision.Action == ShortcutDecisionAction.ExecuteCommand)
                {
                    lastMatchTick = now;
                    lastMatchId = decision.CommandId;
                }
            }
        }

        private static long Age(int tick, int now)
        {
            // The unsigned difference survives TickCount wraparound. For example, tick 2147483000
            // and now -2147483000 give 1296 ms. A real stamp of exactly zero also reads as never.
            return tick == 0 ? -1 : unchecked((uint)(now - tick));
        }
    }
}
