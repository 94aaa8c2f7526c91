/*
 * Decides whether keyboard input in the foreground window is going to a text field of the expected
 * process. Both entry points find the top-level root of the foreground window and ask
 * ShortcutHostWindowPolicy whether that root is a supported iSlide window. When it is not, a
 * focused native control needs an edit-like class name before it counts. ProbePowerPointUiInput
 * checks native focus and caret data from the window's GUI thread first. Only if that check fails
 * does it fall back to one of two shared UI Automation probes, passing focusVersion.
 * HasImmediateNativeInputFocus runs the native check alone, with no automation fallback.
 */
using System;
using System.Text;
using AlvoMex.PptAddIn.Native;

namespace AlvoMex.PptAddIn.Core {
    internal static class ExternalHostInputDetector {
        /// <summary>
        /// One shared instance backs both automation probes below; the probes differ only in the
        /// flag they pass to HasEditableFocus.
        /// </summary>
        private static readonly NativeUiAutomationFocusProbe NativeAutomation =
            new NativeUiAutomationFocusProbe();
        /// <summary>
        /// Given unchanged to both BoundedInputProbe instances.
        /// </summary>
        private const int AutomationProbeTimeoutMs = 80;

        /// <summary>
        /// Selected when the root is not a supported iSlide window (powerPointUiOnly is true);
        /// passes true to HasEditableFocus.
        /// </summary>
        private static readonly BoundedInputProbe AutomationProbe = new BoundedInputProbe(
            () => NativeAutomation.HasEditableFocus(true),
            AutomationProbeTimeoutMs);

        /// <summary>
        /// Selected when the root is a supported iSlide window; passes false to HasEditableFocus.
        /// </summary>
        private static readonly BoundedInputProbe ExternalAutomationProbe = new BoundedInputProbe(
            () => NativeAutomation.HasEditableFocus(false),
            AutomationProbeTimeoutMs);

        /// <summary>
        /// An unsupported root tightens both stages: native focus must have an edit-class name, and
        /// the automation fallback switches to AutomationProbe.
        /// </summary>
        internal static InputProbeState ProbePowerPointUiInput(
            IntPtr foregroundWindow,
            uint expectedProcessId,
            int focusVersion) {
            // GetAncestorRoot climbs from a child control to its top-level window; a zero result
            // falls back to the foreground handle so the policy still has a window to inspect.
            var root = NativeMethods.GetAncestor(
                foregroundWindow,
                NativeMethods.GetAncestorRoot);
            if (root == IntPtr.Zero) {
                root = foregroundWindow;
            }

            var supportedUi = ShortcutHostWindowPolicy.IsSupportedISlideWindow(
                GetClassName(root),
                GetWindowText(root),
                NativeMethods.IsWindowVisible(root),
                NativeMethods.IsIconic(root),
                HasUsableWindowBounds(root));
            return ProbeInputState(
                foregroundWindow,
                expectedProcessId,
                requireExplicitEditorFocus: !supportedUi,
                powerPointUiOnly: !supportedUi,
                focusVersion: focusVersion);
        }

        /// <summary>
        /// Uses the same root and policy test as ProbePowerPointUiInput but returns only the native
        /// answer, so it never waits on UI Automation.
        /// </summary>
        internal static bool HasImmediateNativeInputFocus(
            IntPtr foregroundWindow,
            uint expectedProcessId) {
            if (foregroundWindow == IntPtr.Zero || expectedProcessId == 0) {
                return false;
            }

            uint processId;
            var threadId = NativeMethods.GetWindowThreadProcessId(
                foregroundWindow,
                out processId);
            // A zero thread id means the lookup failed; a different process id means the
            // foreground window belongs to another application.
            if (threadId == 0 || processId != expectedProcessId) {
                return false;
            }

            var root = NativeMethods.GetAncestor(
                foregroundWindow,
                NativeMethods.GetAncestorRoot);
            if (root == IntPtr.Zero) {
                root = foregroundWindow;
            }

            var supportedUi = ShortcutHostWindowPolicy.IsSupportedISlideWindow(
                GetClassName(root),
                GetWindowText(root),
                NativeMethods.IsWindowVisible(root),
                NativeMethods.IsIconic(root),
                HasUsableWindowBounds(root));
            return HasNativeInputFocus(
                threadId,
                foregroundWindow,
                requireExplicitEditorFocus: !supportedUi);
        }

        private static InputProbeState ProbeInputState(
            IntPtr foregroundWindow,
            uint expectedProcessId,
            bool requireExplicitEditorFocus,
            bool powerPointUiOnly,
            int focusVersion) {
            if (foregroundWindow == IntPtr.Zero || expectedProcessId == 0) {
                return InputProbeState.Inactive;
            }

            uint processId;
            var threadId = NativeMethods.GetWindowThreadProcessId(
                foregroundWindow,
                out processId);
            if (threadId == 0 || processId != expectedProcessId) {
                return InputProbeState.Inactive;
            }

            // Native focus data is tried first; the automation probe runs only when that data
            // shows no focused input.
            if (HasNativeInputFocus(threadId, foregroundWindow, requireExplicitEditorFocus)) {
                return InputProbeState.Active;
            }

            var probe = powerPointUiOnly ? AutomationProbe : ExternalAutomationProbe;
            return probe.Probe(focusVersion);
        }

        private static bool HasNativeInputFocus(
            uint threadId,
            IntPtr foregroundWindow,
            bool requireExplicitEditorFocus) {
            // Any exception from the native calls is reported as no focus instead of being
            // propagated to the caller.
            try {
                var info = NativeMethods.GuiThreadInfo.Create();
                if (!NativeMethods.GetGUIThreadInfo(threadId, ref info)) {
                    return false;
                }

                var focusClass = GetClassName(info.Focus);
                // Accepts a class that contains RichEdit or .EDIT., or one that equals Edit. For
                // example, RichEdit20W matches, while EditBox does not.
                var focusLooksEditable =
                    focusClass.IndexOf("RichEdit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    focusClass.Equals("Edit", StringComparison.OrdinalIgnoreCase) ||
                    focusClass.IndexOf(".EDIT.", StringComparison.OrdinalIgnoreCase) >= 0;
                var root = NativeMethods.GetAncestor(
                    foregroundWindow,
                    NativeMethods.GetAncestorRoot);
                if (root == IntPtr.Zero) {
                    root = foregroundWindow;
                }

                var focusRoot = NativeMethods.GetAncestor(
                    info.Focus,
                    NativeMethods.GetAncestorRoot);
                var caretRoot = NativeMethods.GetAncestor(
                    info.Caret,
                    NativeMethods.GetAncestorRoot);
                // A caret counts only if it has a window and a rectangle with some height or
                // width; for example, Top 10 and Bottom 28 pass even when Left equals Right.
                var caretHasBounds = info.Caret != IntPtr.Zero &&
                    (info.CaretRect.Bottom > info.CaretRect.Top ||
                     info.CaretRect.Right > info.CaretRect.Left);
                // Unsupported roots need an edit-class focus, so caret evidence alone cannot
                // satisfy this mode.
                if (requireExplicitEditorFocus && !focusLooksEditable) {
                    return false;
                }

                return ShortcutHostWindowPolicy.IsNativeInputOwnedByHost(
                    focusRoot == root,
                    caretRoot == root,
                    caretHasBounds,
                    focusLooksEditable);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Longer class names are cut to fit the buffer. Failure or a zero handle gives an empty
        /// string, which IsSupportedISlideWindow rejects.
        /// </summary>
        private static string GetClassName(IntPtr window) {
            if (window == IntPtr.Zero) {
                return string.Empty;
            }

            var buffer = new StringBuilder(128);
            return NativeMethods.GetClassName(window, buffer, buffer.Capacity) <= 0
                ? string.Empty
                : buffer.ToString();
        }

        /// <summary>
        /// A zero handle or a failed GetWindowRect returns false before the policy ever sees
        /// coordinates.
        /// </summary>
        private static bool HasUsableWindowBounds(IntPtr window) {
            NativeMethods.RECT rect;
            return window != IntPtr.Zero &&
                NativeMethods.GetWindowRect(window, out rect) &&
                ShortcutHostWindowPolicy.HasUsableWindowBounds(
                    rect.Left,
                    rect.Top,
                    rect.Right,
                    rect.Bottom);
        }

        /// <summary>
        /// Follows the same pattern as GetClassName with a 256-character buffer; an empty title
        /// also makes the window unsupported.
        /// </summary>
        private static string GetWindowText(IntPtr window) {
            if (window == IntPtr.Zero) {
                return string.Empty;
            }

            var buffer = new StringBuilder(256);
            return NativeMethods.GetWindowText(window, buffer, buffer.Capacity) <= 0
                ? string.Empty
                : buffer.ToString();
        }
    }
}
