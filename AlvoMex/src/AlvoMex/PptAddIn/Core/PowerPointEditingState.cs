/*
 * Decides how input should reach PowerPoint text. PowerPointTextEditingPolicy turns a selection
 * type, a foreground flag, a native caret state and a caller-supplied millisecond tick into an
 * input mode plus a short evidence string. PowerPointTextSelectionTransitionPolicy tracks
 * selection changes and explicit editing intent, and answers whether to prefer the object path or
 * treat editing as confirmed. Both classes keep int fields behind Volatile or Interlocked calls,
 * and a tick of zero means "none recorded". The two static helpers normalize line breaks for
 * insertion and probe shapes for a text frame without throwing.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Threading;

namespace AlvoMex.PptAddIn.Core {
    internal static class PowerPointPlainText {
        internal static bool TryNormalizeForInsertion(string value, out string normalized) {
            normalized = string.Empty;
            if (string.IsNullOrEmpty(value)) {
                return false;
            }
            // PowerPoint paragraph separator.
            normalized = value.Replace("\r\n", "\r").Replace('\n', '\r').TrimEnd('\r');
            // Input made only of line breaks, such as "\n\n", becomes "\r\r", is trimmed to empty
            // and yields false. "a\r\nb\n" becomes "a\rb".
            return normalized.Length > 0;
        }
    }
    internal sealed class PowerPointTextEditingPolicy {
        internal const int SelectionText = (int)PpSelectionType.ppSelectionText;
        /// <summary>
        /// Window after the last active caret during which a text selection still counts as
        /// editing.
        /// </summary>
        internal const int CaretGracePeriodMs = 1200;
        /// <summary>
        /// Zero means no active caret has been recorded since the last reset by a non-text
        /// selection or an object-target preference.
        /// </summary>
        private int lastActiveCaretTick;

        internal PowerPointTextInputMode Resolve(int selectionType, bool powerPointForeground, NativeTextCaretState caretState, int nowTick, out string evidence) {
            return Resolve(selectionType, powerPointForeground, caretState, nowTick, false, false, out evidence);
        }

        internal PowerPointTextInputMode Resolve(int selectionType, bool powerPointForeground, NativeTextCaretState caretState, int nowTick, bool preferObjectCommandTarget, out string evidence) {
            return Resolve(selectionType, powerPointForeground, caretState, nowTick, preferObjectCommandTarget, false, out evidence);
        }

        /// <summary>
        /// Checks run in a fixed precedence: non-text selection, background window, object-target
        /// preference, confirmed explicit editing, active caret, recent caret, then fallback.
        /// Reordering them changes which evidence wins when several hold at once.
        /// </summary>
        internal PowerPointTextInputMode Resolve(int selectionType, bool powerPointForeground, NativeTextCaretState caretState, int nowTick, bool preferObjectCommandTarget, bool explicitEditingConfirmed, out string evidence) {
            if (selectionType != SelectionText) {
                Volatile.Write(ref lastActiveCaretTick, 0);
                evidence = "selection_not_text";
                return PowerPointTextInputMode.NotEditing;
            }
            // Unlike the other early exits, this one keeps the caret tick. The grace window can
            // therefore still apply once PowerPoint is back in front, if it has not run out.
            if (!powerPointForeground) {
                evidence = "powerpoint_not_foreground";
                return PowerPointTextInputMode.NotEditing;
            }
            if (preferObjectCommandTarget) {
                // Clearing the tick stops a transient caret from granting a grace period on a
                // later call.
                Volatile.Write(ref lastActiveCaretTick, 0);
                evidence = caretState == NativeTextCaretState.Active
                    ? "text_object_selection_over_transient_caret"
                    : "text_object_selection_without_native_caret";
                return PowerPointTextInputMode.TextObjectSelection;
            }
            if (explicitEditingConfirmed) {
                if (caretState == NativeTextCaretState.Active) {
                    Volatile.Write(ref lastActiveCaretTick, nowTick);
                }
                evidence = "explicit_text_editing_session";
                return PowerPointTextInputMode.Editing;
            }
            if (caretState == NativeTextCaretState.Active) {
                Volatile.Write(ref lastActiveCaretTick, nowTick);
                evidence = "active_native_caret";
                return PowerPointTextInputMode.Editing;
            }
            var lastTick = Volatile.Read(ref lastActiveCaretTick);
            // Example: lastTick 10000 and nowTick 10800 give 800, which is within 1200, so the
            // result is Editing. nowTick 11300 gives 1300 and falls through. A nowTick below
            // lastTick gives a negative value and also fails the check.
            var elapsedMs = lastTick == 0 ? -1 : nowTick - lastTick;
            if (elapsedMs >= 0 && elapsedMs <= CaretGracePeriodMs) {
                evidence = "recent_native_caret_grace";
                return PowerPointTextInputMode.Editing;
            }
            // Both remaining branches return TextObjectSelection. They differ only in the evidence
            // string.
            if (caretState == NativeTextCaretState.Unavailable) {
                // A native caret probe can be unavailable even when the text
                // cursor is visibly active. Keep text selections on the text
                // object path.
                evidence = "caret_probe_unavailable_without_recent_caret";
                return PowerPointTextInputMode.TextObjectSelection;
            }
            evidence = "text_selection_without_caret";
            return PowerPointTextInputMode.TextObjectSelection;
        }
    }

    internal sealed class PowerPointTextSelectionTransitionPolicy {
        internal const int SelectionShapes = (int)PpSelectionType.ppSelectionShapes;
        internal const int SelectionText = (int)PpSelectionType.ppSelectionText;
        internal const int ExplicitEditingIntentLifetimeMs = 1500;
        /// <summary>
        /// -1 means no selection has been observed since construction or Reset.
        /// </summary>
        private int lastSelectionType = -1;
        private int explicitEditingIntentTick;
        /// <summary>
        /// Stored as 0 or 1 in an int so that Volatile can read and write it.
        /// </summary>
        private int explicitTextEditingActive;

        internal void ObserveSelection(int selectionType, int nowTick) {
            // Exchange stores the new type and returns the old one atomically, so the leaving-text
            // check below sees the true previous value.
            var previous = Interlocked.Exchange(ref lastSelectionType, selectionType);
            if (selectionType != SelectionText) {
                // Leaving a text selection always closes the explicit editing
                // session.
                Volatile.Write(ref explicitTextEditingActive, 0);
                // The intent tick is cleared only when leaving a text selection. An intent marked
                // while shapes are selected therefore survives until the next text selection. That
                // selection starts a session if it arrives within 1500 ms.
                if (previous == SelectionText) {
                    Volatile.Write(ref explicitEditingIntentTick, 0);
                }
                return;
            }
            if (Volatile.Read(ref explicitTextEditingActive) != 0) {
                return;
            }
            if (HasRecentExplicitEditingIntent(nowTick)) {
                Volatile.Write(ref explicitTextEditingActive, 1);
            }
        }

        /// <summary>
        /// When text is already selected, the session starts at once. Otherwise the intent waits
        /// for ObserveSelection or one of the query methods.
        /// </summary>
        internal void MarkExplicitEditingIntent(int nowTick) {
            Volatile.Write(ref explicitEditingIntentTick, nowTick);
            if (Volatile.Read(ref lastSelectionType) == SelectionText) {
                Volatile.Write(ref explicitTextEditingActive, 1);
            }
        }

        internal void MarkExplicitEditingExitIntent() {
            Volatile.Write(ref explicitEditingIntentTick, 0);
            Volatile.Write(ref explicitTextEditingActive, 0);
        }

        /// <summary>
        /// Returns false whenever an explicit session is active or can be started from a recent
        /// intent. As a side effect, the query may start that session.
        /// </summary>
        internal bool ShouldPreferObjectCommandTarget(int selectionType, int nowTick) {
            if (selectionType != SelectionText) {
                return false;
            }
            if (Volatile.Read(ref explicitTextEditingActive) != 0) {
                return false;
            }
            if (HasRecentExplicitEditingIntent(nowTick)) {
                Volatile.Write(ref explicitTextEditingActive, 1);
                return false;
            }
            return true;
        }

        internal bool IsExplicitTextEditingActive(int selectionType, int nowTick) {
            if (selectionType != SelectionText) {
                return false;
            }
            if (Volatile.Read(ref explicitTextEditingActive) != 0) {
                return true;
            }
            if (!HasRecentExplicitEditingIntent(nowTick)) {
                return false;
            }
            Volatile.Write(ref explicitTextEditingActive, 1);
            return true;
        }

        internal void Reset() {
            Volatile.Write(ref lastSelectionType, -1);
            Volatile.Write(ref explicitEditingIntentTick, 0);
            Volatile.Write(ref explicitTextEditingActive, 0);
        }

        /// <summary>
        /// Example: an intent at 5000 with nowTick 6200 gives 1200, which is within 1500, so the
        /// result is true. nowTick 6600 gives 1600, which is false.
        /// </summary>
        private bool HasRecentExplicitEditingIntent(int nowTick) {
            int intentTick = Volatile.Read(ref explicitEditingIntentTick);
            if (intentTick == 0) {
                return false;
            }
            int elapsedMs = nowTick - intentTick;
            return elapsedMs >= 0 && elapsedMs <= ExplicitEditingIntentLifetimeMs;
        }
    }

    internal static class PowerPointTextFrameSupport {
        /// <summary>
        /// Tries three probes in order, and any exception moves on to the next one. Only when all
        /// three fail or throw does the method return false.
        /// </summary>
        internal static bool HasTextFrame(dynamic shape) {
            if (shape == null) {
                return false;
            }
            // `TextFrame` can throw on shape types that do not own a text
            // frame. Never expose that dynamic failure to the verifier or
            // classifier.
            try {
                // HasTextFrame comes back as an Office tri-state value, where msoTrue is -1, so
                // any nonzero value counts as true.
                return Convert.ToInt32(shape.HasTextFrame) != 0;
            } catch {
            }
            try {
                return shape.TextFrame != null;
            } catch {
            }
            try {
                return shape.TextFrame2 != null;
            } catch {
            }
            return false;
        }
    }
}
