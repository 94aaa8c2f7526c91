/*
 * Decides whether a key event goes to the focused text input instead of being handled as a
 * shortcut; each earlier check overrides the later ones.
 */
namespace AlvoMex.PptAddIn.Core {
    internal static class ShortcutTextInputArbitrationPolicy {
        internal static bool ShouldPassThrough(
            bool inputScopeActive,
            bool panelInputActive,
            bool powerPointTextEditing,
            bool commandLayerActive,
            bool isKeyDown,
            bool shortcutMatched,
            bool shortcutAllowsTextEditing,
            bool commandLayerEscapeKey,
            bool shortcutKeyStreamOwned) {
            // Outside an input scope, or when the shortcut key stream is owned, keys never pass
            // through, even while panel input is active.
            if (!inputScopeActive) {
                return false;
            }

            if (shortcutKeyStreamOwned) {
                return false;
            }

            if (panelInputActive) {
                return true;
            }

            if (isKeyDown && shortcutMatched && shortcutAllowsTextEditing) {
                return false;
            }

            if (powerPointTextEditing &&
                commandLayerActive &&
                isKeyDown &&
                (shortcutMatched || commandLayerEscapeKey)) {
                return false;
            }

            return true;
        }
    }
}
