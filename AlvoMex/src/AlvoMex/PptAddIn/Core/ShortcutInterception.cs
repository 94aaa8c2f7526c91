/*
 * Turns key events into shortcut decisions using a table of shortcut definitions.
 * ShortcutRuntimeConfig builds that table from ShortcutCatalog.Entries in its constructor through
 * Reset. User settings can then be laid over it with Apply, SetEnabled and SetKey, and bindings
 * are looked up with TryMatch and the other queries. Every stored and compared key value goes
 * through Normalize, so only the key code and the Control, Alt and Shift bits take part in
 * matching. ShortcutKeyContext carries one key event with its state flags, and ShortcutDecision is
 * the immutable outcome: pass through, block, or run a command by id.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AlvoMex.Shortcuts;

namespace AlvoMex.PptAddIn.Core
{
    internal sealed class ShortcutDecision
    {
        /// <summary>
        /// A null reason or command id becomes an empty string, so callers can read both without
        /// null checks.
        /// </summary>
        private ShortcutDecision(ShortcutDecisionAction action, string reason, string commandId)
        {
            Action = action;
            Reason = reason ?? string.Empty;
            CommandId = commandId ?? string.Empty;
        }

        public ShortcutDecisionAction Action { get; private set; }
        public string Reason { get; private set; }
        public string CommandId { get; private set; }

        /// <summary>
        /// PassThrough and Block always carry an empty CommandId; only Execute sets one.
        /// </summary>
        public static ShortcutDecision PassThrough(string reason)
        {
            return new ShortcutDecision(ShortcutDecisionAction.PassThrough, reason, string.Empty);
        }

        public static ShortcutDecision Block(string reason)
        {
            return new ShortcutDecision(ShortcutDecisionAction.Block, reason, string.Empty);
        }

        public static ShortcutDecision Execute(string commandId, string reason)
        {
            return new ShortcutDecision(ShortcutDecisionAction.ExecuteCommand, reason, commandId);
        }
    }

    /// <summary>
    /// Immutable snapshot of one key event and the surrounding state; every value is fixed by the
    /// constructor.
    /// </summary>
    internal sealed class ShortcutKeyContext
    {
        public ShortcutKeyContext(
            Keys keyCode,
            Keys keyData,
            Keys modifiers,
            bool isKeyDown,
            bool isKeyUp,
            bool altContext,
            bool altHeld,
            bool anyAltDown,
            bool pptStateReady,
            bool textEditing,
            bool panelInputActive,
            IntPtr powerPointWindowHandle)
        {
            KeyCode = keyCode;
            KeyData = keyData;
            Modifiers = modifiers;
            IsKeyDown = isKeyDown;
            IsKeyUp = isKeyUp;
            AltContext = altContext;
            AltHeld = altHeld;
            AnyAltDown = anyAltDown;
            PptStateReady = pptStateReady;
            TextEditing = textEditing;
            PanelInputActive = panelInputActive;
            PowerPointWindowHandle = powerPointWindowHandle;
        }

        public Keys KeyCode { get; private set; }
        public Keys KeyData { get; private set; }
        public Keys Modifiers { get; private set; }
        public bool IsKeyDown { get; private set; }
        public bool IsKeyUp { get; private set; }
        public bool AltContext { get; private set; }
        public bool AltHeld { get; private set; }
        public bool AnyAltDown { get; private set; }
        public bool PptStateReady { get; private set; }
        public bool TextEditing { get; private set; }
        public bool PanelInputActive { get; private set; }
        public IntPtr PowerPointWindowHandle { get; private set; }
    }

    internal sealed class ShortcutRuntimeConfig
    {
        /// <summary>
        /// Ids are matched ignoring case, and Add overwrites an existing id, so a repeated catalog
        /// id keeps only the last entry.
        /// </summary>
        private readonly Dictionary<string, ShortcutRuntimeDefinition> items =
            new Dictionary<string, ShortcutRuntimeDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reset, which the constructor calls, sets this to true again after the initializer runs.
        /// </summary>
        public bool AltTakeoverEnabled { get; set; } = true;

        public ShortcutRuntimeConfig()
        {
            Reset();
        }

        public bool Enabled { get; set; }
        public int Count { get { return items.Count; } }
        /// <summary>
        /// Recounted by a full scan on every read.
        /// </summary>
        public int EnabledCount
        {
            get
            {
                var count = 0;
                foreach (var item in items.Values)
                {
                    if (item.Enabled) count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Clears every override made by Apply, SetEnabled or SetKey. It then enables the layer,
        /// Alt takeover and every definition, and restores the catalog's default keys.
        /// </summary>
        public void Reset()
        {
            items.Clear();
            Enabled = true;
            AltTakeoverEnabled = true;
            foreach (var entry in ShortcutCatalog.Entries)
            {
                // Catalog entries that allow text editing map to TextEditingAllowed. Every other
                // entry is CanvasOnly.
                Add(entry.Id, (Keys)entry.DefaultKeyData, entry.RepeatWhileHeld, entry.RepeatIntervalMs,
                    entry.TextInputPolicy == ShortcutTextInputPolicy.TextEditingAllowed
                        ? ShortcutInputScope.TextEditingAllowed
                        : ShortcutInputScope.CanvasOnly);
            }
        }

        public void Apply(ShortcutSharedConfig shared)
        {
            // A null shared config leaves the current state untouched.
            if (shared == null) return;
            Enabled = shared.ShortcutLayerEnabled;
            AltTakeoverEnabled = shared.AltTakeoverEnabled;
            // Only ids already in the table are updated; ids found only in the shared dictionaries
            // are ignored. A missing or negative key leaves the current binding, and a missing
            // enabled flag leaves the current flag.
            foreach (var item in items.Values)
            {
                bool enabled;
                if (shared.ShortcutEnabled.TryGetValue(item.Id, out enabled)) item.Enabled = enabled;
                int key;
                if (shared.ShortcutKeys.TryGetValue(item.Id, out key) && key >= 0)
                    item.KeyData = Normalize((Keys)key);
            }
        }

        public bool TryMatch(Keys keyData, out ShortcutRuntimeDefinition definition)
        {
            // If two enabled definitions share one normalized key, which one is returned depends
            // on dictionary enumeration order.
            var normalized = Normalize(keyData);
            foreach (var item in items.Values)
            {
                // Both sides are normalized, so a key value with extra high-word bits still
                // matches. KeyData is publicly settable and may therefore hold an unnormalized
                // value.
                if (!item.Enabled || Normalize(item.KeyData) != normalized) continue;
                definition = item;
                return true;
            }
            definition = null;
            return false;
        }

        public bool Contains(string id) { return items.ContainsKey(id); }

        public bool IsEnabledKeyCode(string id, Keys keyCode)
        {
            ShortcutRuntimeDefinition definition;
            // Only the low 16 bits are compared, so modifiers are ignored on both sides: a
            // definition bound to Control+S matches key code S.
            return items.TryGetValue(id, out definition) &&
                definition.Enabled && ((int)Normalize(definition.KeyData) & 0xffff) == ((int)keyCode & 0xffff);
        }

        public bool HasEnabledShortcutWithModifiers(Keys modifiers)
        {
            // The modifier sets must be equal, not merely overlap: asking for Shift does not match
            // a Control+Shift binding, and Keys.None matches bindings with no modifier.
            var wanted = Normalize(modifiers) & (Keys.Shift | Keys.Control | Keys.Alt);
            foreach (var item in items.Values)
            {
                if (!item.Enabled) continue;
                var current = Normalize(item.KeyData) & (Keys.Shift | Keys.Control | Keys.Alt);
                if (current == wanted) return true;
            }
            return false;
        }

        public ShortcutRuntimeDefinition[] GetEnabledDefinitions()
        {
            var result = new List<ShortcutRuntimeDefinition>();
            foreach (var item in items.Values)
            {
                // Definitions with no key code, such as a modifier alone or Keys.None, are left
                // out.
                if (!item.Enabled || (item.KeyData & Keys.KeyCode) == Keys.None) continue;
                result.Add(item);
            }
            return result.ToArray();
        }

        /// <summary>
        /// An unknown id is silently ignored here and in SetKey.
        /// </summary>
        public void SetEnabled(string id, bool enabled)
        {
            ShortcutRuntimeDefinition definition;
            if (items.TryGetValue(id, out definition)) definition.Enabled = enabled;
        }

        public void SetKey(string id, Keys keyData)
        {
            ShortcutRuntimeDefinition definition;
            if (items.TryGetValue(id, out definition)) definition.KeyData = Normalize(keyData);
        }

        private void Add(string id, Keys keyData, bool repeatWhileHeld = false, int repeatIntervalMs = 80,
            ShortcutInputScope inputScope = ShortcutInputScope.CanvasOnly)
        {
            items[id] = new ShortcutRuntimeDefinition
            {
                Id = id,
                KeyData = Normalize(keyData),
                Enabled = true,
                RepeatWhileHeld = repeatWhileHeld,
                RepeatIntervalMs = repeatIntervalMs,
                InputScope = inputScope
            };
        }

        /// <summary>
        /// Keeps the low 16-bit key code plus Control, Alt and Shift, and drops every other
        /// high-word bit. Example: (Keys)0x80041 becomes 0x41, Keys.A, while Keys.A | Keys.Control
        /// is returned unchanged.
        /// </summary>
        private static Keys Normalize(Keys keyData)
        {
            var keyCode = (Keys)((int)keyData & 0xffff);
            var modifiers = Keys.None;
            if ((keyData & Keys.Control) == Keys.Control) modifiers |= Keys.Control;
            if ((keyData & Keys.Alt) == Keys.Alt) modifiers |= Keys.Alt;
            if ((keyData & Keys.Shift) == Keys.Shift) modifiers |= Keys.Shift;
            return keyCode | modifiers;
        }

    }

    /// <summary>
    /// Mutable and shared by reference, so definitions returned by TryMatch and
    /// GetEnabledDefinitions reflect later changes from Apply, SetEnabled and SetKey.
    /// </summary>
    internal sealed class ShortcutRuntimeDefinition
    {
        public string Id { get; set; }
        public Keys KeyData { get; set; }
        public bool Enabled { get; set; }
        public bool RepeatWhileHeld { get; set; }
        public int RepeatIntervalMs { get; set; }
        public ShortcutInputScope InputScope { get; set; }
    }
}
