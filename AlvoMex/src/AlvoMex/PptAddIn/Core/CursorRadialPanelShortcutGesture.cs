/*
 * Tracks the Escape key while a cursor radial panel is marked active, and turns one press into
 * exactly one close command. The first unmodified Escape key-down sets a latch and yields the
 * close command. Auto-repeat key-downs are blocked while the latch is set. The matching key-up is
 * blocked and clears the latch. Owners call SetActive when the panel opens or closes and Reset to
 * drop a press that is in progress.
 */
using System.Threading;
using System.Windows.Forms;

namespace AlvoMex.PptAddIn.Core {
    internal sealed class CursorRadialPanelShortcutGesture : IShortcutGestureHandler {
        internal const string CommandId = "ui.cursorRadialPanel";

        /// <summary>
        /// Latch set on the accepted key-down and cleared on key-up or Reset; int rather than bool
        /// so Interlocked and Volatile can be used.
        /// </summary>
        private int escapeDown;
        private int active;

        public bool IsActive => Volatile.Read(ref active) != 0;

        /// <summary>
        /// Claims Escape only between the accepted key-down and its key-up, so the rest of that
        /// press stays with this handler.
        /// </summary>
        public bool OwnsKeyStream(Keys keyCode) {
            return keyCode == Keys.Escape && Volatile.Read(ref escapeDown) != 0;
        }

        public bool TryHandle(ShortcutKeyContext context, out ShortcutDecision decision) {
            decision = null;
            if (context.KeyCode != Keys.Escape)
                return false;

            return TryHandleEscape(context, out decision);
        }

        public void Reset() {
            Interlocked.Exchange(ref escapeDown, 0);
        }

        public void SetActive(bool value) {
            Interlocked.Exchange(ref active, value ? 1 : 0);
        }

        private bool TryHandleEscape(ShortcutKeyContext context, out ShortcutDecision decision) {
            decision = null;
            // Checked before the active flag, so the key-up is still swallowed if the panel was
            // deactivated mid-press.
            if (context.IsKeyUp && Volatile.Read(ref escapeDown) != 0) {
                Interlocked.Exchange(ref escapeDown, 0);
                decision = ShortcutDecision.Block("cursor_radial_escape_keyup");
                return true;
            }

            if (!context.IsKeyDown || Volatile.Read(ref active) == 0)
                return false;
            // Any Alt involvement, or any Shift, Control or Alt modifier below, leaves Escape to
            // other handlers.
            if (context.AltContext || context.AltHeld || context.AnyAltDown)
                return false;
            if ((context.Modifiers & (Keys.Shift | Keys.Control | Keys.Alt)) != 0)
                return false;
            if (Volatile.Read(ref escapeDown) != 0) {
                decision = ShortcutDecision.Block("cursor_radial_escape_repeat");
                return true;
            }

            Interlocked.Exchange(ref escapeDown, 1);
            decision = ShortcutDecision.Execute(CommandId, "cursor_radial_escape_close");
            return true;
        }
    }
}
