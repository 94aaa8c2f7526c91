/*
 * Gathers PowerPoint's current state into a PptStateSnapshot for the shortcut layer and the shell.
 * Panel context arrives through UpdatePanelContext from another thread and is kept under
 * panelSync. Snapshot copies that context under the same lock, then reads the window, view,
 * selection and slide through the object model. It finally resolves text input from the two
 * policies and the caret. Snapshot must run on PowerPoint's UI thread. The selection-transition
 * policy is fed each selection type Snapshot reads, so it builds up state across calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Web.Script.Serialization;
using AlvoMex.PptAddIn.Native;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// What PowerPoint is doing now, read on PowerPoint's UI thread when asked: its window, the
    /// selection, whether text is being edited, and the shell panel's context, which the shell
    /// reports from any thread.
    /// </summary>
    internal sealed class PptStateService
    {
        private readonly Application app;
        private readonly PowerPointTextEditingPolicy textEditingPolicy = new PowerPointTextEditingPolicy();
        /// <summary>
        /// Given the selection type and tick on every snapshot that reaches text resolution, then
        /// asked two questions about it.
        /// </summary>
        private readonly PowerPointTextSelectionTransitionPolicy selectionTransitionPolicy = new PowerPointTextSelectionTransitionPolicy();
        private readonly object panelSync = new object();
        private long panelShellHandle;
        private long panelOwnerHandle;
        private bool panelKeyboardInputActive;
        /// <summary>
        /// Zero means no context has been reported yet, which Snapshot turns into an age of -1.
        /// </summary>
        private int panelContextTick;

        public PptStateService(Application app)
        {
            this.app = app;
        }

        /// <summary>Thread-safe: the bridge calls it on its worker thread.</summary>
        public void UpdatePanelContext(long shellHandle, long ownerHandle, bool keyboardInputActive)
        {
            lock (panelSync)
            {
                panelShellHandle = shellHandle;
                panelOwnerHandle = ownerHandle;
                panelKeyboardInputActive = keyboardInputActive;
                panelContextTick = Environment.TickCount;
            }
        }

        /// <summary>
        /// Reads the state on the calling thread, which must be PowerPoint's UI thread. A failed
        /// read gives a snapshot that is not Ready and names the error.
        /// </summary>
        public PptStateSnapshot Snapshot()
        {
            // Panel fields are copied before the COM reads, so they are present even when those
            // reads fail.
            PptStateSnapshot snapshot = new PptStateSnapshot { CapturedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) };
            lock (panelSync)
            {
                snapshot.PanelShellHandle = panelShellHandle;
                snapshot.PanelOwnerHandle = panelOwnerHandle;
                snapshot.PanelInputActive = panelKeyboardInputActive;
                // The unchecked subtraction wraps, so the age stays correct when TickCount passes
                // int.MaxValue.
                snapshot.PanelContextAgeMs = panelContextTick == 0 ? -1 : unchecked(Environment.TickCount - panelContextTick);
            }
            try
            {
                IntPtr frame = new IntPtr(app.HWND);
                snapshot.PowerPointWindowHandle = frame.ToInt64();
                snapshot.Foreground = IsForeground(frame);
                DocumentWindow window = app.ActiveWindow;
                // Without an active window the snapshot is not Ready, but the handle and
                // foreground flag are already filled.
                if (window == null)
                {
                    snapshot.Error = "no_active_window";
                    return snapshot;
                }
                snapshot.ViewType = (int)window.ViewType;
                Selection selection = window.Selection;
                // A null selection counts as type 0.
                snapshot.SelectionType = selection == null ? 0 : (int)selection.Type;
                // Only shape and text selections are asked for a ShapeRange; other types leave
                // SelectionCount at 0.
                if (snapshot.SelectionType == (int)PpSelectionType.ppSelectionShapes
                    || snapshot.SelectionType == (int)PpSelectionType.ppSelectionText)
                {
                    snapshot.SelectionCount = selection.ShapeRange.Count;
                }
                // Read late-bound. A null slide gives SlideId 0, and any exception falls to the
                // catch below.
                dynamic slide = window.View.Slide;
                snapshot.SlideId = slide == null ? 0 : Convert.ToInt32(slide.SlideID);
                // Text input is resolved last, so only a snapshot whose earlier reads all
                // succeeded reaches it and becomes Ready.
                ResolveTextInput(snapshot, frame);
                snapshot.Ready = true;
            }
            catch (Exception ex)
            {
                // Only the exception's type name is kept, and Ready stays false.
                snapshot.Error = ex.GetType().Name;
            }
            return snapshot;
        }

        private void ResolveTextInput(PptStateSnapshot snapshot, IntPtr frame)
        {
            int now = Environment.TickCount;
            // The policy is told of this selection first, so the two questions asked of it below
            // include this reading.
            selectionTransitionPolicy.ObserveSelection(snapshot.SelectionType, now);
            string evidence;
            // The mode combines the selection type, foreground state, caret, time and the
            // transition policy's two answers; evidence names what decided it.
            PowerPointTextInputMode mode = textEditingPolicy.Resolve(
                snapshot.SelectionType,
                snapshot.Foreground,
                ReadCaretState(frame),
                now,
                selectionTransitionPolicy.ShouldPreferObjectCommandTarget(snapshot.SelectionType, now),
                selectionTransitionPolicy.IsExplicitTextEditingActive(snapshot.SelectionType, now),
                out evidence);
            snapshot.TextInputMode = mode.ToString();
            snapshot.TextInputEvidence = evidence;
            // Editing and TextObjectSelection set the two flags; any other mode leaves both false.
            snapshot.TextEditing = mode == PowerPointTextInputMode.Editing;
            snapshot.TextSelectionCommandTarget = mode == PowerPointTextInputMode.TextObjectSelection;
        }

        private static bool IsForeground(IntPtr frame)
        {
            IntPtr foreground = NativeMethods.GetForegroundWindow();
            if (foreground == IntPtr.Zero || frame == IntPtr.Zero) return false;
            // Compares the foreground window's root with the frame, so the frame or any child of
            // it counts, but a separate top-level window does not.
            IntPtr root = NativeMethods.GetAncestor(foreground, NativeMethods.GetAncestorRoot);
            return (root == IntPtr.Zero ? foreground : root) == frame;
        }

        /// <summary>
        /// Active when PowerPoint's UI thread shows a caret, Inactive when it shows none, and
        /// Unavailable when the thread cannot be asked.
        /// </summary>
        private static NativeTextCaretState ReadCaretState(IntPtr frame)
        {
            uint processId;
            // The caret is asked of the thread that owns the frame, not of the calling thread; a
            // zero frame or a zero thread id gives Unavailable.
            uint threadId = frame == IntPtr.Zero ? 0 : NativeMethods.GetWindowThreadProcessId(frame, out processId);
            NativeMethods.GuiThreadInfo info = NativeMethods.GuiThreadInfo.Create();
            if (threadId == 0 || !NativeMethods.GetGUIThreadInfo(threadId, ref info)) return NativeTextCaretState.Unavailable;
            return info.Caret == IntPtr.Zero ? NativeTextCaretState.Inactive : NativeTextCaretState.Active;
        }
    }

    /// <summary>One reading of PptStateService. Times are ISO 8601 strings; ages are milliseconds.</summary>
    internal sealed class PptStateSnapshot
    {
        public bool Ready { get; set; }
        public string Error { get; set; } = string.Empty;
        public string CapturedAtUtc { get; set; } = string.Empty;
        public long PowerPointWindowHandle { get; set; }
        public bool Foreground { get; set; }
        public int ViewType { get; set; }
        public int SelectionType { get; set; }
        public int SelectionCount { get; set; }
        public int SlideId { get; set; }
        public string TextInputMode { get; set; } = string.Empty;
        public string TextInputEvidence { get; set; } = string.Empty;
        public bool TextEditing { get; set; }
        public bool TextSelectionCommandTarget { get; set; }
        public long PanelShellHandle { get; set; }
        public long PanelOwnerHandle { get; set; }
        public bool PanelInputActive { get; set; }
        public int PanelContextAgeMs { get; set; }

        public string ToJson()
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "ready", Ready },
                { "error", Error },
                { "capturedAtUtc", CapturedAtUtc },
                { "pptHwnd", PowerPointWindowHandle.ToString(CultureInfo.InvariantCulture) },
                { "foreground", Foreground },
                { "viewType", ViewType },
                { "selectionType", SelectionType },
                { "selectionCount", SelectionCount },
                { "slideId", SlideId },
                { "textInputMode", TextInputMode },
                { "textInputEvidence", TextInputEvidence },
                { "textEditing", TextEditing },
                { "textSelectionCommandTarget", TextSelectionCommandTarget },
                { "panelShellHwnd", PanelShellHandle },
                { "panelOwnerHwnd", PanelOwnerHandle },
                { "panelInputActive", PanelInputActive },
                { "panelContextAgeMs", PanelContextAgeMs }
            });
        }
    }
}
