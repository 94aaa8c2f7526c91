/*
 * Scales the shapes selected in the active PowerPoint window with the mouse wheel, for a bounded
 * session. Start captures a snapshot of each selected shape, then installs a thread mouse hook on
 * PowerPoint's window thread. Each wheel notch calls Step, which either resizes shapes about their
 * captured centers and scales their fonts, or only shifts font sizes when every shape is plain
 * text. The session ends on Stop, Dispose, or the safety timer. At that point the hook is removed
 * and every COM reference held in the snapshots is released.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointApplication = Microsoft.Office.Interop.PowerPoint.Application;
using Timer = System.Windows.Forms.Timer;
using AlvoMex.PptAddIn.Native;

namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// Owns one hook and one set of captured shapes at a time. All mutable state is reset together
    /// in ClearSelection.
    /// </summary>
    internal sealed class NativeKScaleSession : IDisposable
    {
        private const int PpSelectionShapes = 2;
        private const int MsoFalse = 0;
        private const int MsoGroup = 6;
        private const int SafetyReleaseMilliseconds = 5000;
        private const int PercentStep = 2;
        private const float FontSizeStep = 1f;

        private readonly PowerPointApplication app;
        /// <summary>
        /// Fires once, five seconds after Start. Nothing restarts it on wheel activity, so a
        /// session lasts at most that long.
        /// </summary>
        private readonly Timer safetyReleaseTimer;
        private readonly List<ShapeSnapshot> shapes = new List<ShapeSnapshot>();
        /// <summary>
        /// Keeps the delegate passed to SetWindowsHookEx reachable while the hook is installed, so
        /// the garbage collector cannot free the callback native code will call.
        /// </summary>
        private NativeMethods.MouseProc mouseProc;
        private IntPtr mouseHook;
        /// <summary>
        /// Current size relative to the captured geometry, 100 meaning original, clamped by Step to
        /// 10..500.
        /// </summary>
        private int percent = 100;
        /// <summary>
        /// Accumulated point change for text-only scaling, added to each captured font size rather
        /// than compounded.
        /// </summary>
        private float fontSizeOffset;
        /// <summary>
        /// Re-entrancy guard: Step ignores wheel events while an earlier step is still writing to
        /// shapes.
        /// </summary>
        private bool applying;

        public NativeKScaleSession(PowerPointApplication app)
        {
            this.app = app;
            safetyReleaseTimer = new Timer { Interval = SafetyReleaseMilliseconds };
            safetyReleaseTimer.Tick += HandleSafetyRelease;
        }

        /// <summary>
        /// Returns false, leaving no hook and no captured shapes, if there is no shape selection,
        /// the window handle cannot be read, or the hook cannot be installed.
        /// </summary>
        public bool Start()
        {
            // Tears down any earlier session first, so a second Start never leaks a hook or stale
            // snapshots.
            Stop();
            if (!CaptureSelection())
            {
                return false;
            }

            IntPtr hwnd;
            try
            {
                hwnd = new IntPtr(app.HWND);
            }
            catch
            {
                ClearSelection();
                return false;
            }

            var processId = 0u;
            // The hook is scoped to the thread that owns PowerPoint's main window, so only wheel
            // messages delivered on that thread are seen.
            var threadId = NativeMethods.GetWindowThreadProcessId(hwnd, out processId);
            if (threadId == 0)
            {
                ClearSelection();
                return false;
            }

            // Stored in the field before use so the same delegate instance stays alive for the
            // hook's lifetime.
            mouseProc = MouseHookCallback;
            mouseHook = NativeMethods.SetWindowsHookExMouse(
                NativeMethods.WH_MOUSE,
                mouseProc,
                IntPtr.Zero,
                threadId);
            if (mouseHook == IntPtr.Zero)
            {
                mouseProc = null;
                ClearSelection();
                AddInLog.Write("k-scale mouse hook start failed. win32=" + Marshal.GetLastWin32Error());
                return false;
            }

            safetyReleaseTimer.Start();
            AddInLog.Write("k-scale mouse hook started. thread=" + threadId + " shapes=" + shapes.Count);
            return true;
        }

        /// <summary>
        /// Safe to call repeatedly or without a prior Start. The hook handle is zeroed after
        /// unhooking, and ClearSelection is unconditional.
        /// </summary>
        public void Stop()
        {
            safetyReleaseTimer.Stop();
            if (mouseHook != IntPtr.Zero)
            {
                NativeMethods.UnhookWindowsHookEx(mouseHook);
                mouseHook = IntPtr.Zero;
                AddInLog.Write("k-scale mouse hook stopped.");
            }
            mouseProc = null;
            ClearSelection();
        }

        private IntPtr MouseHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Negative codes must be passed straight on. Only wheel messages are handled; every
            // other mouse message falls through to CallNextHookEx.
            if (nCode >= 0 && wParam.ToInt32() == NativeMethods.WM_MOUSEWHEEL)
            {
                try
                {
                    var hook = (NativeMethods.MOUSEHOOKSTRUCTEX)Marshal.PtrToStructure(
                        lParam,
                        typeof(NativeMethods.MOUSEHOOKSTRUCTEX));
                    // The wheel delta is the signed high word of mouseData. For example 0x00780000
                    // gives +120 (one notch away from the user), and 0xFF880000 gives -120. Only
                    // the sign is used, so one notch is one step.
                    var delta = (short)((hook.mouseData >> 16) & 0xffff);
                    if (delta != 0)
                    {
                        Step(delta > 0 ? 1 : -1);
                        // A nonzero return keeps the wheel message from reaching PowerPoint, so
                        // the slide does not scroll while scaling.
                        return new IntPtr(1);
                    }
                }
                catch (Exception ex)
                {
                    AddInLog.Write("k-scale mouse hook callback failed. error=" + ex.GetType().Name);
                }
            }
            // Reached for non-wheel messages, zero deltas, and callback failures, so those events
            // behave normally.
            return NativeMethods.CallNextHookEx(mouseHook, nCode, wParam, lParam);
        }

        /// <summary>
        /// Fills the shapes list from the current shape selection and resets the scale state.
        /// Returns true only if at least one snapshot was taken. Shapes whose snapshot fails are
        /// released and skipped.
        /// </summary>
        private bool CaptureSelection()
        {
            Selection selection = null;
            ShapeRange range = null;
            try
            {
                var window = app.ActiveWindow;
                if (window == null)
                {
                    return false;
                }

                selection = window.Selection;
                if (selection == null || selection.Type != PpSelectionType.ppSelectionShapes)
                {
                    return false;
                }

                range = selection.ShapeRange;
                // ShapeRange is a one-based COM collection.
                for (var i = 1; i <= range.Count; i++)
                {
                    Shape shape = null;
                    try
                    {
                        shape = range[i];
                        shapes.Add(new ShapeSnapshot(shape));
                        // Ownership has passed to the snapshot, so the catch must not release it.
                        // Only a shape whose snapshot constructor threw is released there.
                        shape = null;
                    }
                    catch
                    {
                        ReleaseComObject(shape);
                    }
                }
                percent = 100;
                fontSizeOffset = 0f;
                return shapes.Count > 0;
            }
            catch
            {
                // A failure midway discards any snapshots already taken, so a partial selection is
                // never kept.
                ClearSelection();
                return false;
            }
            finally
            {
                // Range and selection are only needed during capture. The Shape references live on
                // inside the snapshots until ClearSelection.
                ReleaseComObject(range);
                ReleaseComObject(selection);
            }
        }

        /// <summary>
        /// Applies one wheel notch in the given direction. The font-only path is used only when
        /// every snapshot qualifies; a single filled, grouped, or textless shape switches the whole
        /// selection to geometric scaling.
        /// </summary>
        private void Step(int direction)
        {
            if (applying || shapes.Count == 0)
            {
                return;
            }
            var sign = Math.Sign(direction);
            if (sign == 0)
            {
                return;
            }

            if (shapes.TrueForAll(snapshot => snapshot.UseTextOnlyScaling))
            {
                applying = true;
                try
                {
                    // The offset accumulates from the captured sizes. For example, an 18pt font
                    // after three notches down is set to 15pt, not reduced step by step from a
                    // changed value.
                    fontSizeOffset += sign * FontSizeStep;
                    foreach (var snapshot in shapes)
                    {
                        foreach (var target in snapshot.TextScaleTargets)
                        {
                            target.ApplyOffset(fontSizeOffset);
                        }
                        // Puts back the captured size and center after the font change, undoing
                        // any resize of the box so only the text appears to change.
                        snapshot.RestoreGeometry();
                    }
                }
                finally
                {
                    applying = false;
                }
                return;
            }

            // Moves two percent per notch within 10..500. At 500 a further notch up yields 500
            // again and returns early without touching shapes.
            var nextPercent = Math.Max(10, Math.Min(500, percent + Math.Sign(direction) * PercentStep));
            if (nextPercent == percent)
            {
                return;
            }

            applying = true;
            try
            {
                // Always scaled from the captured size, not the current one, so rounding does not
                // drift. For example, at 102 percent a 200pt-wide shape becomes 204pt, and Left
                // becomes CenterX minus 102.
                var scale = nextPercent / 100.0f;
                foreach (var snapshot in shapes)
                {
                    try
                    {
                        var width = Math.Max(0.1f, snapshot.Width * scale);
                        var height = Math.Max(0.1f, snapshot.Height * scale);
                        snapshot.Shape.Width = width;
                        snapshot.Shape.Height = height;
                        // Recentering uses the width and height read back from the shape, so the
                        // captured center holds even if PowerPoint adjusted the requested size.
                        snapshot.Shape.Left = snapshot.CenterX - snapshot.Shape.Width / 2f;
                        snapshot.Shape.Top = snapshot.CenterY - snapshot.Shape.Height / 2f;
                        foreach (var target in snapshot.TextScaleTargets)
                        {
                            target.Apply(scale);
                        }
                    }
                    catch
                    {
                    }
                }
                // Committed even if some shapes failed, keeping every later step relative to the
                // original snapshot.
                percent = nextPercent;
            }
            finally
            {
                applying = false;
            }
        }

        private void HandleSafetyRelease(object sender, EventArgs e)
        {
            AddInLog.Write("k-scale safety release after " + SafetyReleaseMilliseconds + "ms.");
            Stop();
        }

        /// <summary>
        /// Releases each top-level shape and any group-child text targets, then resets scale state.
        /// Shapes keep whatever size they were last given.
        /// </summary>
        private void ClearSelection()
        {
            foreach (var snapshot in shapes)
            {
                snapshot.ReleaseTextScaleTargets();
                ReleaseComObject(snapshot.Shape);
            }
            shapes.Clear();
            percent = 100;
            fontSizeOffset = 0f;
            applying = false;
        }

        private static void ReleaseComObject(object value)
        {
            // Non-COM and null values are ignored; release failures are swallowed so cleanup
            // always continues.
            if (value == null || !Marshal.IsComObject(value))
            {
                return;
            }
            try
            {
                Marshal.ReleaseComObject(value);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            Stop();
            safetyReleaseTimer.Tick -= HandleSafetyRelease;
            safetyReleaseTimer.Dispose();
        }

        private sealed class ShapeSnapshot
        {
            /// <summary>
            /// Geometry is captured once here and is the baseline for every later step. The center
            /// is derived so scaling grows the shape around its middle, for example Left 100 and
            /// Width 50 give CenterX 125.
            /// </summary>
            public ShapeSnapshot(Shape shape)
            {
                Shape = shape;
                Width = shape.Width;
                Height = shape.Height;
                CenterX = shape.Left + Width / 2f;
                CenterY = shape.Top + Height / 2f;
                TextScaleTargets = CaptureTextScaleTargets(shape);
                // Text-only mode needs a non-group shape with at least one readable font size and
                // no visible fill.
                UseTextOnlyScaling = !IsGroupShape(shape) && TextScaleTargets.Count > 0 && !HasVisibleFill(shape);
            }

            public Shape Shape { get; }
            public float Width { get; }
            public float Height { get; }
            public float CenterX { get; }
            public float CenterY { get; }
            public List<TextScaleTarget> TextScaleTargets { get; }
            public bool UseTextOnlyScaling { get; }

            public void RestoreGeometry()
            {
                try
                {
                    Shape.Width = Width;
                    Shape.Height = Height;
                    Shape.Left = CenterX - Shape.Width / 2f;
                    Shape.Top = CenterY - Shape.Height / 2f;
                }
                catch
                {
                }
            }

            public void ReleaseTextScaleTargets()
            {
                foreach (var target in TextScaleTargets)
                {
                    target.Release();
                }
                TextScaleTargets.Clear();
            }

            private static List<TextScaleTarget> CaptureTextScaleTargets(Shape shape)
            {
                var targets = new List<TextScaleTarget>();
                // The top-level shape is passed as not owned because the snapshot itself releases
                // it in ClearSelection.
                CaptureTextScaleTargets(shape, false, targets);
                return targets;
            }

            /// <summary>
            /// Collects text targets from a shape or, for a group, from its children recursively.
            /// Returns true only when the shape was handed to a target that owns it, telling the
            /// caller not to release it.
            /// </summary>
            private static bool CaptureTextScaleTargets(
                Shape shape,
                bool ownsShape,
                List<TextScaleTarget> targets)
            {
                if (IsGroupShape(shape))
                {
                    dynamic group = null;
                    try
                    {
                        group = shape.GroupItems;
                        // GroupItems is one-based. Each child is either retained by a new owning
                        // target or released in the finally block.
                        for (var i = 1; i <= group.Count; i++)
                        {
                            Shape child = null;
                            var retainedChild = false;
                            try
                            {
                                child = group.Item(i);
                                retainedChild = CaptureTextScaleTargets(child, true, targets);
                            }
                            catch
                            {
                            }
                            finally
                            {
                                if (!retainedChild)
                                {
                                    ReleaseComObject(child);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        NativeKScaleSession.ReleaseComObject(group);
                    }
                    // A group never becomes a target itself, so the caller may release it.
                    return false;
                }

                var fontSize = ReadFontSize(shape);
                if (fontSize <= 0f)
                {
                    return false;
                }

                targets.Add(new TextScaleTarget(shape, fontSize, ownsShape));
                // Top-level shapes return false here even when added, since their release stays
                // with the snapshot.
                return ownsShape;
            }

            /// <summary>
            /// Returns 0 when the shape has no text or no size can be read, which excludes it from
            /// targets. If the HasText check itself fails, the size reads are still attempted.
            /// </summary>
            private static float ReadFontSize(Shape shape)
            {
                try
                {
                    if ((int)shape.TextFrame2.HasText == MsoFalse)
                    {
                        return 0f;
                    }
                }
                catch
                {
                }

                // TextFrame2 is tried first, with the older TextFrame as fallback when it throws.
                try
                {
                    return shape.TextFrame2.TextRange.Font.Size;
                }
                catch
                {
                }

                try
                {
                    return shape.TextFrame.TextRange.Font.Size;
                }
                catch
                {
                }

                return 0f;
            }

            private static bool IsGroupShape(Shape shape)
            {
                try
                {
                    return shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// An invisible fill counts as not visible, and so does almost full transparency (0.999
            /// or more). A fill whose transparency cannot be read counts as visible. A fill that
            /// cannot be read at all counts as not visible.
            /// </summary>
            private static bool HasVisibleFill(Shape shape)
            {
                try
                {
                    var fill = shape.Fill;
                    if ((int)fill.Visible == MsoFalse)
                    {
                        return false;
                    }
                    try
                    {
                        return fill.Transparency < 0.999f;
                    }
                    catch
                    {
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Holds the font size captured at session start for one text-bearing shape. All later
        /// sizes are derived from that captured size.
        /// </summary>
        private sealed class TextScaleTarget
        {
            private readonly bool ownsShape;

            public TextScaleTarget(Shape shape, float fontSize, bool ownsShape)
            {
                Shape = shape;
                FontSize = fontSize;
                this.ownsShape = ownsShape;
            }

            private Shape Shape { get; set; }
            private float FontSize { get; set; }

            public void Apply(float scale)
            {
                if (Shape == null || FontSize <= 0f)
                {
                    return;
                }

                // The result never drops below 1pt. For example, a 12pt font at 10 percent would
                // be 1.2pt, and a 10pt font at 5 percent clamps to 1pt.
                ApplySize(Math.Max(1f, FontSize * scale));
            }

            public void ApplyOffset(float offset)
            {
                if (Shape == null || FontSize <= 0f)
                {
                    return;
                }

                ApplySize(Math.Max(1f, FontSize + offset));
            }

            /// <summary>
            /// Writes through TextFrame2 and falls back to TextFrame, mirroring how the size was
            /// read. A failure of both leaves the font unchanged.
            /// </summary>
            private void ApplySize(float size)
            {
                try
                {
                    Shape.TextFrame2.TextRange.Font.Size = size;
                }
                catch
                {
                    try
                    {
                        Shape.TextFrame.TextRange.Font.Size = size;
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Only group children owned by this target are released here. After the call the
            /// target is inert, because Apply and ApplyOffset check for a null shape.
            /// </summary>
            public void Release()
            {
                if (ownsShape)
                {
                    ReleaseComObject(Shape);
                }
                Shape = null;
            }
        }
    }
}
