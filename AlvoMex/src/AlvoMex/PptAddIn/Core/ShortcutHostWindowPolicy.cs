/*
 * Holds pure decision rules that take window class names, titles, bounds and UI Automation
 * properties as plain values, so callers do the native lookups. IsSupportedISlideWindow recognizes
 * WPF-hosted iSlide windows by class prefix and marker and excludes helper windows by title. Two
 * automation checks classify a focused element as text input; the PowerPoint variant rejects
 * document controls first. IsNativeInputOwnedByHost combines native focus and caret facts. No
 * state is kept, so calls can come in any order.
 */
using System;

namespace AlvoMex.PptAddIn.Core {
    internal static class ShortcutHostWindowPolicy {
        internal const string PowerPointSlideCanvasClass = "mdiClass";
        internal const string PowerPointFrameClass = "PPTFrameClass";
        private const string WpfWindowClassPrefix = "HwndWrapper[";
        private const string ISlideClassMarker = "iSlide Tools";

        internal static bool IsPowerPointSlideCanvas(string className) {
            return string.Equals(className, PowerPointSlideCanvasClass, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsPowerPointFrame(string className) {
            return string.Equals(className, PowerPointFrameClass, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A PowerPoint frame qualifies by class alone, whatever its visibility, title or bounds;
        /// any other window must pass the iSlide check.
        /// </summary>
        internal static bool IsSupportedWindow(
            string className,
            string title,
            bool visible,
            bool minimized,
            bool hasUsableBounds = true) {
            return IsPowerPointFrame(className) ||
                IsSupportedISlideWindow(className, title, visible, minimized, hasUsableBounds);
        }

        internal static bool IsSupportedISlideWindow(
            string className,
            string title,
            bool visible,
            bool minimized,
            bool hasUsableBounds = true) {
            // The flag and emptiness checks run before any string matching, so a null class name
            // or title never reaches StartsWith.
            if (!visible || minimized || !hasUsableBounds ||
                string.IsNullOrWhiteSpace(className) || string.IsNullOrWhiteSpace(title)) {
                return false;
            }

            // Both conditions must hold: the class must start with HwndWrapper[ and also contain
            // iSlide Tools somewhere, case-insensitively.
            if (!className.StartsWith(WpfWindowClassPrefix, StringComparison.OrdinalIgnoreCase) ||
                className.IndexOf(ISlideClassMarker, StringComparison.OrdinalIgnoreCase) < 0) {
                return false;
            }

            // Titles are trimmed first, so " Hidden Window " is still rejected; GlowWindow_ is
            // matched as a prefix and the other names exactly.
            var normalizedTitle = title.Trim();
            return !normalizedTitle.Equals("Hidden Window", StringComparison.OrdinalIgnoreCase) &&
                !normalizedTitle.StartsWith("GlowWindow_", StringComparison.OrdinalIgnoreCase) &&
                !normalizedTitle.Equals("MediaContextNotificationWindow", StringComparison.OrdinalIgnoreCase) &&
                !normalizedTitle.Equals("SystemResourceNotifyWindow", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool HasUsableWindowBounds(
            int left,
            int top,
            int right,
            int bottom) {
            // Empty or inverted rectangles fail; for example, left 100 with right 100 has no
            // width.
            if (right <= left || bottom <= top) {
                return false;
            }

            // Positions at or below -30000 are rejected, so a window at left -32000 fails even
            // when its size is valid.
            return left > -30000 && top > -30000;
        }

        /// <summary>
        /// Edit always qualifies, Document only with a TextPattern, and ComboBox only with a
        /// writable value. Custom needs a writable value and a text-like class name, and every
        /// other type fails.
        /// </summary>
        internal static bool IsEditableAutomationControl(
            string controlType,
            string className,
            bool enabled,
            bool keyboardFocusable,
            bool writableValue,
            bool textPatternAvailable) {
            if (!enabled || !keyboardFocusable) {
                return false;
            }

            if (string.Equals(controlType, "ControlType.Edit", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            if (string.Equals(controlType, "ControlType.Document", StringComparison.OrdinalIgnoreCase)) {
                return textPatternAvailable;
            }

            if (string.Equals(controlType, "ControlType.ComboBox", StringComparison.OrdinalIgnoreCase)) {
                return writableValue;
            }

            if (!string.Equals(controlType, "ControlType.Custom", StringComparison.OrdinalIgnoreCase) ||
                !writableValue || string.IsNullOrWhiteSpace(className)) {
                return false;
            }

            // Matching is by case-insensitive substring; for example, a class named MyPasswordBox
            // matches through Password.
            return className.IndexOf("TextBox", StringComparison.OrdinalIgnoreCase) >= 0 ||
                className.IndexOf("RichText", StringComparison.OrdinalIgnoreCase) >= 0 ||
                className.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0 ||
                className.IndexOf("Editable", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsPowerPointUiInputControl(
            string controlType,
            string className,
            bool enabled,
            bool keyboardFocusable,
            bool writableValue,
            bool textPatternAvailable) {
            if (!enabled || !keyboardFocusable) {
                return false;
            }

            // Slide canvases expose a document control with TextPattern even when
            // no text editor is active.
            if (string.Equals(controlType, "ControlType.Document", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            // This is stricter than the general rule, which accepts any enabled, focusable Edit:
            // here the edit must also be writable or expose a TextPattern.
            if (string.Equals(controlType, "ControlType.Edit", StringComparison.OrdinalIgnoreCase)) {
                return writableValue || textPatternAvailable;
            }

            // Other types, such as ComboBox or Custom, fall back to the general rules.
            return IsEditableAutomationControl(
                controlType,
                className,
                enabled,
                keyboardFocusable,
                writableValue,
                textPatternAvailable);
        }

        /// <summary>
        /// Focus outside the host root always gives false. Inside it, a sized caret in the same
        /// root or an edit-like focus class is enough; for example, focus in the root, caret in
        /// another root and class RichEdit20W give true.
        /// </summary>
        internal static bool IsNativeInputOwnedByHost(
            bool focusSharesHostRoot,
            bool caretSharesHostRoot,
            bool caretHasBounds,
            bool focusClassLooksEditable) {
            if (!focusSharesHostRoot) {
                return false;
            }

            return (caretSharesHostRoot && caretHasBounds) || focusClassLooksEditable;
        }
    }
}
