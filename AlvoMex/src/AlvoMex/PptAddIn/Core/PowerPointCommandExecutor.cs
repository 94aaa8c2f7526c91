/*
 * Turns shortcut command ids into PowerPoint actions: drawing tools, theme fills, alignment and
 * distribution, layering, plain-text paste, in-place duplication, master view switching, text
 * wrap, style copy and the object format pane. ExecuteShortcut is the single entry point; it first
 * checks the theme-fill id family, then dispatches the fixed ids, and most handlers work on the
 * shapes returned by SelectedShapes. Three timers carry work that outlives one call: a UI-thread
 * timer polls the master view toggle, another bounds how long a drawn rectangle is awaited, and a
 * thread-pool timer runs delayed format-pane automation under a lock. Nearly every COM call is
 * wrapped so that a failure turns into a false result or a skipped shape instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using SyvaRix.Services;
using AlvoMex.Shared;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using ShapeRange = Microsoft.Office.Interop.PowerPoint.ShapeRange;
using Timer = System.Windows.Forms.Timer;

namespace AlvoMex.PptAddIn.Core
{
    internal sealed partial class PowerPointCommandExecutor : IDisposable
    {
        /// <summary>
        /// PowerPoint application that every command reads its window, selection and presentation
        /// from.
        /// </summary>
        private readonly Application app;
        /// <summary>
        /// Polls every MasterViewTransitionPollMs while a master view toggle is in progress; ticks
        /// on the UI thread.
        /// </summary>
        private readonly Timer masterViewTransitionTimer;
        /// <summary>
        /// Fires once after RoundedRectangleInitializationTimeoutMs to stop waiting for a rectangle
        /// to be drawn.
        /// </summary>
        private readonly Timer roundedRectangleInitializationTimer;
        /// <summary>
        /// Runs on a thread-pool thread, which is why every field it shares is read and written
        /// under formatPaneAutomationSync.
        /// </summary>
        private readonly System.Threading.Timer formatPaneAutomationTimer;
        private readonly SimilarSelectEngine similarSelect;
        private readonly NativeKScaleSession kScaleSession;
        /// <summary>
        /// Currently open screen color picker, or null; at most one is kept open at a time.
        /// </summary>
        private ScreenColorPickerForm screenColorPicker;
        /// <summary>
        /// Master state the user asked for; null means no toggle is in progress. A second toggle
        /// while one is pending flips this value instead of reading the view again.
        /// </summary>
        private bool? requestedMasterState;
        /// <summary>
        /// Master state of a view command already sent and not yet seen in the window; while set,
        /// the poll waits instead of sending another command.
        /// </summary>
        private bool? issuedMasterState;
        /// <summary>
        /// Moment after which an unfinished master view toggle is abandoned.
        /// </summary>
        private DateTime masterViewTransitionDeadlineUtc;
        private const int MasterViewTransitionPollMs = 25;
        private const int MasterViewTransitionTimeoutMs = 2500;
        /// <summary>
        /// Latest scheduled pane action; a newer schedule replaces it before the timer fires.
        /// </summary>
        private FormatPaneAutomationAction pendingFormatPaneAction;
        /// <summary>
        /// PowerPoint window handle captured when the action was scheduled, so the timer callback
        /// never has to read it from the COM object.
        /// </summary>
        private IntPtr pendingFormatPaneWindow;
        /// <summary>
        /// True while the timer callback is running an action; a callback that fires during that
        /// time re-arms itself for 80 ms instead of overlapping.
        /// </summary>
        private bool formatPaneAutomationExecuting;
        /// <summary>
        /// Delay before automating the pane, giving it time to appear after the open command.
        /// </summary>
        private const int FormatPaneAutomationDelayMs = 260;
        /// <summary>
        /// True between starting the rectangle tool and seeing the drawn shape or the timeout.
        /// </summary>
        private bool awaitingRoundedRectangleInitialization;
        /// <summary>
        /// Slide id and shape count recorded when drawing started; a new shape is recognised by the
        /// count rising on the same slide.
        /// </summary>
        private int pendingRoundedRectangleSlideId;
        private int pendingRoundedRectangleShapeCount;
        private const int RoundedRectangleInitializationTimeoutMs = 15000;
        /// <summary>
        /// Maps a tool name to the ExecuteMso id that last worked for it, so later calls try that
        /// id first. Keys compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, string> nativeToolCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object formatPaneAutomationSync = new object();
        /// <summary>
        /// Last format pane category reported as supported by the automation policy; -1 means none
        /// is known and is restored whenever the pane is closed.
        /// </summary>
        private int formatPaneMajorCategoryIndex = -1;
        /// <summary>
        /// Work the format-pane timer should do once it fires; None means nothing is pending.
        /// </summary>
        private enum FormatPaneAutomationAction
        {
            None,
            ExpandCurrent,
            SelectFirstCategory,
            CycleCategory
        }

        /// <summary>
        /// Integer values cast to MsoZOrderCmd in ZOrder.
        /// </summary>
        private const int MsoBringToFront = 0, MsoSendToBack = 1, MsoBringForward = 2, MsoSendBackward = 3;
        /// <summary>
        /// Integer values cast to MsoFlipCmd in FlipSelection.
        /// </summary>
        private const int MsoFlipHorizontal = 0, MsoFlipVertical = 1;
        /// <summary>
        /// Value of MsoShapeType for a group, compared against Shape.Type to recurse into group
        /// items.
        /// </summary>
        private const int MsoGroup = 6;
        /// <summary>
        /// Values cast to MsoThemeColorIndex when a theme fill is applied.
        /// </summary>
        private const int MsoThemeDark1 = 1, MsoThemeLight1 = 2, MsoThemeDark2 = 3, MsoThemeLight2 = 4;
        private const int MsoThemeAccent1 = 5, MsoThemeAccent2 = 6, MsoThemeAccent3 = 7, MsoThemeAccent4 = 8, MsoThemeAccent5 = 9, MsoThemeAccent6 = 10;
        /// <summary>
        /// Brightness steps a cycling theme fill walks through in order, wrapping from the last
        /// back to 0.
        /// </summary>
        private static readonly float[] ThemeBrightnessCycle = new[] { 0f, -0.50f, -0.25f, 0.40f, 0.60f, 0.80f };

        /// <summary>
        /// Builds the helper engines and wires the timers; the threading timer starts disarmed
        /// because both its due time and period are Timeout.Infinite.
        /// </summary>
        public PowerPointCommandExecutor(Application app)
        {
            this.app = app;
            similarSelect = new SimilarSelectEngine(app);
            kScaleSession = new NativeKScaleSession(app);
            masterViewTransitionTimer = new Timer { Interval = MasterViewTransitionPollMs };
            masterViewTransitionTimer.Tick += HandleMasterViewTransitionTick;
            roundedRectangleInitializationTimer = new Timer { Interval = RoundedRectangleInitializationTimeoutMs };
            roundedRectangleInitializationTimer.Tick += HandleRoundedRectangleInitializationTimeout;
            formatPaneAutomationTimer = new System.Threading.Timer(HandleFormatPaneAutomationTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Stops pending transitions first, closes the picker, then shuts down the format-pane
        /// timer under the lock so a callback cannot see a stale pending action; Tick handlers are
        /// removed before each UI timer is disposed.
        /// </summary>
        public void Dispose()
        {
            CancelMasterViewTransition();
            CancelRoundedRectangleInitialization();
            try { screenColorPicker?.Close(); } catch { }
            try { screenColorPicker?.Dispose(); } catch { }
            screenColorPicker = null;
            kScaleSession.Dispose();
            lock (formatPaneAutomationSync)
            {
                pendingFormatPaneAction = FormatPaneAutomationAction.None;
                formatPaneAutomationTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            formatPaneAutomationTimer.Dispose();
            roundedRectangleInitializationTimer.Tick -= HandleRoundedRectangleInitializationTimeout;
            roundedRectangleInitializationTimer.Dispose();
            masterViewTransitionTimer.Tick -= HandleMasterViewTransitionTick;
            masterViewTransitionTimer.Dispose();
        }

        /// <summary>
        /// Returns true when the command did its work and false for unknown ids or failures.
        /// Theme-fill ids are checked first because they carry a slot suffix, such as
        /// format.themeFill.accent1, that no fixed case could match. Alignment, distribution,
        /// layering and duplication report true even when no shape was selected.
        /// </summary>
        public bool ExecuteShortcut(string commandId)
        {
            if (TryExecuteThemeFillCommand(commandId, out var executed))
                return executed;

            switch (commandId)
            {
                case "ui.cursorRadialPanel": return ShellProcessLauncher.ShowRadial();
                case "tool.rectangle": return BeginRoundedRectangleDrawing();
                case "tool.oval": return ExecuteNativeDrawingTool("oval");
                case "tool.line": return ExecuteNativeDrawingTool("line");
                case "tool.arrowLine": return ExecuteNativeDrawingTool("arrowLine");
                case "tool.textBox": return ExecuteTextBoxCommand();
                case "tool.fillEyedropper": return ExecuteScreenEyedropper(false);
                case "tool.textEyedropper": return ExecuteScreenEyedropper(true);
                case "format.themePalette": return ShellProcessLauncher.ShowThemePalette();
                case "efficiency.imageStamp": return CopyCurrentSlidePreviewToClipboard();
                case "efficiency.copyOriginalImage": return ReportOriginalImageCopy(commandId, new PowerPointService(app).CopySelectedPictureOriginalToClipboard());
                case "efficiency.copyBackgroundImage": return ReportOriginalImageCopy(commandId, new PowerPointService(app).CopyCurrentSlideBackgroundImageToClipboard());
                case "efficiency.similarSelect": return similarSelect.Apply("auto", true).Success;
                case "align.left": Align("left"); return true;
                case "align.right": Align("right"); return true;
                case "align.top": Align("top"); return true;
                case "align.bottom": Align("bottom"); return true;
                case "align.centerH": Align("centerH"); return true;
                case "align.centerV": Align("centerV"); return true;
                case "distribute.horizontal": DistributeHorizontal(); return true;
                case "distribute.vertical": DistributeVertical(); return true;
                case "layer.toFront": ZOrder(MsoBringToFront); return true;
                case "layer.toBack": ZOrder(MsoSendToBack); return true;
                case "layer.forward": ZOrder(MsoBringForward); return true;
                case "layer.backward": ZOrder(MsoSendBackward); return true;
                case "edit.pastePlainText": return PastePlainText();
                case "duplicate.inPlace": DuplicateInPlace(); return true;
                case "view.masterToggle": return ToggleMasterView();
                case "view.normal": return SetMasterView(false);
                case "transform.flipHorizontal": return FlipSelection(MsoFlipHorizontal);
                case "transform.flipVertical": return FlipSelection(MsoFlipVertical);
                case "format.objectPane": return ToggleObjectFormatPane();
                case "format.objectPaneCycle": return CycleObjectFormatPaneCategory();
                case "format.textWrapToggle": return ToggleTextWrap();
                case "format.copyStyle": return CopySelectedShapeStyle();
                case "format.applyStyle": return ApplyStyleToSelectedShapes();
                case "format.clearFill": return ClearFillFromSelectedShapes();
                case "view.guidesToggle": return ToggleGuides();
                case "scale.k": return kScaleSession.Start();
                case "scale.escape":
                    kScaleSession.Stop();
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Used when the caret is inside text: the text selection is turned into a selection of its
        /// shape first, and the command runs only when that worked.
        /// </summary>
        public bool ExecuteShortcutFromTextCommandLayer(string commandId)
        {
            if (!PromoteTextSelectionToShapeSelection())
                return false;
            return ExecuteShortcut(commandId);
        }

        /// <summary>
        /// Returns true when the selection ends up as shapes; other selection types, such as
        /// slides, return false without change.
        /// </summary>
        private bool PromoteTextSelectionToShapeSelection()
        {
            try
            {
                var selection = app?.ActiveWindow?.Selection;
                if (selection == null)
                    return false;
                // A selection that is already shapes needs no change.
                if (selection.Type != PpSelectionType.ppSelectionText)
                    return selection.Type == PpSelectionType.ppSelectionShapes;

                // The first attempt selects the shape range of the text selection; if that throws,
                // the text range's parent's parent, the shape holding the text frame, is selected
                // by late binding.
                try
                {
                    selection.ShapeRange.Select(MsoTriState.msoTrue);
                }
                catch
                {
                    dynamic textRange = ((dynamic)selection).TextRange2;
                    dynamic parent = textRange.Parent.Parent;
                    parent.Select();
                }

                // The selection is read again because only the new selection shows whether the
                // promotion took effect.
                selection = app?.ActiveWindow?.Selection;
                return selection != null && selection.Type == PpSelectionType.ppSelectionShapes;
            }
            catch
            {
                return false;
            }
        }

        // ----- Similar Select -----

        public SimilarSelectResult ExecuteSimilarSelect(string mode) => similarSelect.Apply(mode, false);

        // ----- Image stamp: copy a PowerPoint-rendered slide preview -----
        //
        // PowerPoint rasterizes the slide into a temporary PNG; the clipboard then receives
        // a bitmap of exactly the raster's size.
        private bool CopyCurrentSlidePreviewToClipboard()
        {
            // Kept outside the try so the finally block can delete the file whatever happened.
            string snapshotPath = null;
            try
            {
                dynamic slide = app.ActiveWindow.View.Slide;
                if (slide == null)
                    return false;

                PageSetup pageSetup = app.ActivePresentation.PageSetup;
                // The slide size in points, rounded and at least 1, is used as the pixel size, so
                // a 960 by 540 point slide exports as a 960 by 540 pixel PNG.
                int width = Math.Max(1, (int)Math.Round(pageSetup.SlideWidth));
                int height = Math.Max(1, (int)Math.Round(pageSetup.SlideHeight));
                string folder = Path.Combine(Path.GetTempPath(), "SyvaRix", "Snapshots");
                Directory.CreateDirectory(folder);
                // The millisecond timestamp keeps two quick exports from writing the same file
                // name.
                snapshotPath = Path.Combine(folder, "slide-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
                slide.Export(snapshotPath, "PNG", width, height);

                // The bitmap copy is made while the file is open, and both are disposed before the
                // finally block deletes the file, because Image.FromFile keeps the file locked
                // until disposal.
                using (Image rendered = Image.FromFile(snapshotPath))
                using (Bitmap bitmap = new Bitmap(rendered))
                    SetClipboardImage(bitmap);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (!string.IsNullOrEmpty(snapshotPath))
                {
                    try { File.Delete(snapshotPath); } catch { }
                }
            }
        }

        // ----- Original image: the picture or slide background as stored in the saved file -----
        private static bool ReportOriginalImageCopy(string commandId, OriginalPictureClipboardResult result)
        {
            // Only failures are logged; the command id and error text identify which copy failed.
            if (!result.Success)
                AddInLog.Write(commandId + " failed. error=" + result.Error);
            return result.Success;
        }

        /// <summary>
        /// Tries up to four times, 25 ms apart, because the clipboard can be held open by another
        /// process and then throws ExternalException. Any other exception leaves at once; after
        /// four failures the last clipboard exception is rethrown.
        /// </summary>
        private static void SetClipboardImage(Image image)
        {
            Exception lastClipboardException = null;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    // A fresh bitmap is placed on each attempt, and passing true keeps the data on
                    // the clipboard after this process exits.
                    using (Bitmap clipboardImage = new Bitmap(image))
                        Clipboard.SetDataObject(clipboardImage, true);
                    return;
                }
                catch (ExternalException exception)
                {
                    lastClipboardException = exception;
                    System.Threading.Thread.Sleep(25);
                }
            }
            if (lastClipboardException != null)
                throw lastClipboardException;
        }

        /// <summary>
        /// Tries the cached command id first, then every other candidate in order; the first id
        /// that executes is cached. When none works the cache entry is removed so the next call
        /// starts over from the full list. Unknown tools have no candidates and return false at
        /// once.
        /// </summary>
        private bool ExecuteNativeDrawingTool(string tool)
        {
            var candidates = NativeToolIds(tool);
            if (candidates.Length == 0)
                return false;
            if (nativeToolCache.TryGetValue(tool, out var cached) && TryExecuteMso(cached))
                return true;
            foreach (var candidate in candidates)
            {
                // The cached id has already failed on this call, so it is not tried twice. With no
                // cached entry, cached is null and no candidate is skipped.
                if (string.Equals(candidate, cached, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!TryExecuteMso(candidate))
                    continue;

                nativeToolCache[tool] = candidate;
                return true;
            }
            nativeToolCache.Remove(tool);
            return false;
        }

        /// <summary>
        /// Reports the active slide's id and shape count; true only when a positive slide id was
        /// read, and both outputs stay 0 on any failure.
        /// </summary>
        private bool TryReadActiveSlideShapeState(out int slideId, out int shapeCount)
        {
            slideId = 0;
            shapeCount = 0;
            try
            {
                dynamic slide = app.ActiveWindow.View.Slide;
                slideId = Convert.ToInt32(slide.SlideID);
                shapeCount = Convert.ToInt32(slide.Shapes.Count);
                return slideId > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Waits for the first selection that is exactly one new shape on the recorded slide. A
        /// plain rectangle is turned into a rounded rectangle with its first adjustment at 0, so it
        /// still looks square-cornered but its corners can be rounded later. Any other shape type
        /// ends the wait. Selections on another slide, or before the shape count grows, return
        /// early and keep waiting until the timeout.
        /// </summary>
        private void HandleRoundedRectangleSelectionChange(Selection selection)
        {
            if (!awaitingRoundedRectangleInitialization || selection == null)
                return;
            try
            {
                if (selection.Type != PpSelectionType.ppSelectionShapes)
                    return;

                dynamic slide = app.ActiveWindow.View.Slide;
                if (Convert.ToInt32(slide.SlideID) != pendingRoundedRectangleSlideId)
                    return;
                // The count must exceed the one recorded at start, proving a shape was added since
                // the tool began.
                if (Convert.ToInt32(slide.Shapes.Count) <= pendingRoundedRectangleShapeCount)
                    return;

                ShapeRange shapes = selection.ShapeRange;
                if (shapes == null || shapes.Count != 1)
                    return;

                Shape shape = shapes[1];
                if (shape.AutoShapeType != MsoAutoShapeType.msoShapeRectangle)
                {
                    CancelRoundedRectangleInitialization();
                    return;
                }

                shape.AutoShapeType = MsoAutoShapeType.msoShapeRoundedRectangle;
                dynamic adjustments = shape.Adjustments;
                adjustments[1] = 0f;
                CancelRoundedRectangleInitialization();
                AddInLog.Write("zero-corner rounded rectangle initialized from rectangle drawing tool");
            }
            catch (Exception ex)
            {
                CancelRoundedRectangleInitialization();
                AddInLog.Write("rounded rectangle initialization failed. error=" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// The timeout only ends the wait; nothing is changed on the slide.
        /// </summary>
        private void HandleRoundedRectangleInitializationTimeout(object sender, EventArgs e)
        {
            CancelRoundedRectangleInitialization();
        }

        /// <summary>
        /// Returns true whenever the id belongs to the theme-fill family, even if nothing was
        /// applied, so ExecuteShortcut returns the executed flag instead of trying the fixed ids.
        /// For example, format.themeFillCycle.Accent2 gives slot Accent2, theme color 6 and
        /// brightness cycling on.
        /// </summary>
        private bool TryExecuteThemeFillCommand(string commandId, out bool executed)
        {
            executed = false;
            if (commandId == null)
                return false;

            bool cycleBrightness;
            string slotKey;
            if (commandId.StartsWith("format.themeFillCycle.", StringComparison.OrdinalIgnoreCase))
            {
                cycleBrightness = true;
                slotKey = commandId.Substring("format.themeFillCycle.".Length);
            }
            else if (commandId.StartsWith("format.themeFill.", StringComparison.OrdinalIgnoreCase))
            {
                cycleBrightness = false;
                slotKey = commandId.Substring("format.themeFill.".Length);
            }
            else
            {
                return false;
            }

            // While text is being edited the command is claimed but does nothing, leaving executed
            // false.
            if (IsTextEditingNow())
                return true;

            int? themeColor = MapThemeFillSlot(slotKey);
            if (!themeColor.HasValue)
                return true;

            executed = ApplyThemeFillToSelection(themeColor.Value, cycleBrightness);
            return true;
        }

        /// <summary>
        /// Treats a failure to read the selection as editing, so fills are skipped when the state
        /// is unknown.
        /// </summary>
        private bool IsTextEditingNow()
        {
            try
            {
                var selection = app?.ActiveWindow?.Selection;
                return selection != null && selection.Type == PpSelectionType.ppSelectionText;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Slot names are trimmed and compared in lower case; an unknown slot returns null and the
        /// command is then claimed without effect.
        /// </summary>
        private static int? MapThemeFillSlot(string slotKey)
        {
            switch ((slotKey ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "accent1": return MsoThemeAccent1;
                case "accent2": return MsoThemeAccent2;
                case "accent3": return MsoThemeAccent3;
                case "accent4": return MsoThemeAccent4;
                case "accent5": return MsoThemeAccent5;
                case "accent6": return MsoThemeAccent6;
                case "dark1": return MsoThemeDark1;
                case "light1": return MsoThemeLight1;
                case "dark2": return MsoThemeDark2;
                case "light2": return MsoThemeLight2;
                default: return null;
            }
        }

        /// <summary>
        /// Every selected shape is tried; the result is true if at least one shape took the fill.
        /// </summary>
        private bool ApplyThemeFillToSelection(int themeColor, bool cycleBrightness)
        {
            bool any = false;
            foreach (Shape shape in SelectedShapes())
            {
                any |= ApplyThemeFillToShape(shape, themeColor, cycleBrightness);
            }
            return any;
        }

        /// <summary>
        /// Groups are handled by recursing into each item with 1-based indices, so the fill lands
        /// on the members rather than the group. Each shape's next brightness comes from its own
        /// current brightness, so shapes with different shades advance separately.
        /// </summary>
        private bool ApplyThemeFillToShape(Shape shape, int themeColor, bool cycleBrightness)
        {
            if (IsGroupShape(shape))
            {
                bool any = false;
                try
                {
                    var groupItems = shape.GroupItems;
                    int count = groupItems.Count;
                    for (int i = 1; i <= count; i++)
                        any |= ApplyThemeFillToShape(groupItems[i], themeColor, cycleBrightness);
                }
                catch
                {
                }
                return any;
            }

            float brightness = cycleBrightness ? NextThemeBrightness(ReadThemeBrightness(shape)) : 0f;
            try
            {
                // The fill is made visible first so a shape with no fill shows the new color.
                shape.Fill.Visible = MsoTriState.msoTrue;
                shape.Fill.ForeColor.ObjectThemeColor = (MsoThemeColorIndex)themeColor;
                shape.Fill.ForeColor.Brightness = brightness;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsGroupShape(Shape shape)
        {
            try { return Convert.ToInt32(shape.Type) == MsoGroup; }
            catch { return false; }
        }

        private static float ReadThemeBrightness(Shape shape)
        {
            try { return shape.Fill.ForeColor.Brightness; }
            catch { return 0f; }
        }

        /// <summary>
        /// Steps to the next entry after the current one: 0 gives -0.50, 0.80 wraps back to 0, and
        /// an unmatched value such as 0.10 counts as index 0 and also gives -0.50.
        /// </summary>
        private static float NextThemeBrightness(float currentBrightness)
        {
            int index = FindThemeBrightnessIndex(currentBrightness);
            return ThemeBrightnessCycle[(index + 1) % ThemeBrightnessCycle.Length];
        }

        private static int FindThemeBrightnessIndex(float brightness)
        {
            for (int i = 0; i < ThemeBrightnessCycle.Length; i++)
            {
                // A 0.03 tolerance absorbs rounding in the brightness PowerPoint reports back.
                if (Math.Abs(brightness - ThemeBrightnessCycle[i]) < 0.03f)
                    return i;
            }
            return 0;
        }

        /// <summary>
        /// With nothing selected the native text box tool starts. With a selection, it is narrowed
        /// to shapes that have a text frame, or cleared when none has one; either way the command
        /// reports true.
        /// </summary>
        private bool ExecuteTextBoxCommand()
        {
            List<Shape> shapes = SelectedShapes();
            if (shapes.Count == 0)
                return ExecuteNativeDrawingTool("textBox");

            List<Shape> textShapes = shapes.Where(PowerPointTextFrameSupport.HasTextFrame).ToList();
            if (textShapes.Count > 0)
                SelectShapes(textShapes);
            else
                ClearShapeSelection();
            return true;
        }

        private void ZOrder(int command)
        {
            foreach (Shape shape in SelectedShapes())
            {
                try { shape.ZOrder((MsoZOrderCmd)command); } catch { }
            }
        }

        /// <summary>
        /// Copies the selected shapes into a list using 1-based COM indices. When there is no shape
        /// selection, or reading fails, the list holds whatever was gathered before the failure,
        /// usually nothing.
        /// </summary>
        private List<Shape> SelectedShapes()
        {
            var result = new List<Shape>();
            try
            {
                ShapeRange shapes = app.ActiveWindow.Selection.ShapeRange;
                for (int i = 1; i <= shapes.Count; i++)
                    result.Add(shapes[i]);
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Any error from ExecuteMso, such as an unknown or disabled command id, becomes false so
        /// callers can try another id.
        /// </summary>
        private bool TryExecuteMso(string id)
        {
            try
            {
                app.CommandBars.ExecuteMso(id);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fails when the clipboard holds no usable text. With a text caret the text replaces the
        /// selected text directly; otherwise a plain-text paste special is tried, then the
        /// PasteTextOnly command.
        /// </summary>
        private bool PastePlainText()
        {
            if (!TryReadClipboardUnicodeText(out string text))
                return false;

            try
            {
                var selection = app.ActiveWindow.Selection;
                if (selection != null &&
                    selection.Type == PpSelectionType.ppSelectionText &&
                    TryInsertTextIntoSelection(selection, text))
                {
                    return true;
                }

                return TryPastePlainTextInPowerPoint();
            }
            catch
            {
                return false;
            }
        }

        private static bool TryReadClipboardUnicodeText(out string text)
        {
            text = string.Empty;
            try
            {
                // The normalisation helper decides whether the clipboard text can be inserted; any
                // exception while reading the clipboard counts as no text.
                return PowerPointPlainText.TryNormalizeForInsertion(Clipboard.GetText(TextDataFormat.UnicodeText), out text);
            }
            catch
            {
                text = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// The classic TextRange is tried first and TextRange2 second, through late binding; true
        /// once either accepts the text.
        /// </summary>
        private static bool TryInsertTextIntoSelection(Selection selection, string text)
        {
            try
            {
                selection.TextRange.Text = text;
                return true;
            }
            catch { }

            try
            {
                dynamic textRange = ((dynamic)selection).TextRange2;
                textRange.Text = text;
                return true;
            }
            catch { }

            return false;
        }

        private bool TryPastePlainTextInPowerPoint()
        {
            try
            {
                app.ActiveWindow.View.PasteSpecial(
                    PpPasteDataType.ppPasteText,
                    MsoTriState.msoFalse,
                    "",
                    0,
                    "",
                    MsoTriState.msoFalse);
                return true;
            }
            catch { }

            return TryExecuteMso("PasteTextOnly");
        }

        /// <summary>
        /// Fails before opening anything when the selection has no valid target: a text or
        /// text-frame selection for text color, or whatever the service accepts for fill.
        /// </summary>
        private bool ExecuteScreenEyedropper(bool textOnly)
        {
            // Opens the screen color picker; the picked color is applied to the current selection.
            PowerPointService service = new PowerPointService(app);
            bool targetExists = textOnly
                ? IsTextEyedropperTargetSelection()
                : service.HasEyedropperTargetSelection();
            if (!targetExists)
                return false;

            try
            {
                // A picker from an earlier call is closed so only one is open.
                screenColorPicker?.Close();
                screenColorPicker?.Dispose();

                ScreenColorPickerForm picker = new ScreenColorPickerForm();
                screenColorPicker = picker;
                // Each picked color starts its own undo entry, so every pick can be undone on its
                // own; errors while applying are ignored.
                picker.ColorPicked += color =>
                {
                    try
                    {
                        service.StartNewUndoEntry();
                        if (textOnly)
                            service.ApplyRgbTextColorToSelection(color, 1f);
                        else
                            service.ApplyRgbColorToSelection(color, 1f, true);
                    }
                    catch { }
                };
                // The field is cleared only if it still points at this picker, so closing an old
                // picker never drops a newer one.
                picker.FormClosed += (sender, args) =>
                {
                    if (ReferenceEquals(screenColorPicker, picker))
                        screenColorPicker = null;
                    picker.Dispose();
                };
                picker.Show();
                return true;
            }
            catch
            {
                screenColorPicker = null;
                // If the picker cannot open, fall back to PowerPoint's own eyedropper command.
                return ExecuteNativeDrawingTool(textOnly ? "textEyedropper" : "fillEyedropper");
            }
        }

        /// <summary>
        /// True for a text selection, or for a shape selection of exactly one shape that has a text
        /// frame.
        /// </summary>
        private bool IsTextEyedropperTargetSelection()
        {
            try
            {
                var selection = app.ActiveWindow.Selection;
                if (selection == null)
                    return false;
                if (selection.Type == PpSelectionType.ppSelectionText)
                    return true;
                if (selection.Type != PpSelectionType.ppSelectionShapes)
                    return false;

                ShapeRange shapes = selection.ShapeRange;
                return shapes != null &&
                       shapes.Count == 1 &&
                       PowerPointTextFrameSupport.HasTextFrame(shapes[1]);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Group members are included. The new wrap state is the opposite of the first readable one
        /// and is then set on every candidate, so mixed shapes become uniform: if the first wraps
        /// and the second does not, both end up not wrapping. False when no wrap state could be
        /// read or none could be set.
        /// </summary>
        private bool ToggleTextWrap()
        {
            List<Shape> selected = SelectedShapes();
            List<Shape> textShapes = new List<Shape>();
            bool? targetEnabled = null;
            foreach (Shape shape in selected)
                CollectTextWrapCandidates(shape, textShapes);

            foreach (Shape shape in textShapes)
            {
                if (!targetEnabled.HasValue && TryReadWordWrap(shape, out bool current))
                    targetEnabled = !current;
            }

            if (!targetEnabled.HasValue)
                return false;

            bool changed = false;
            foreach (Shape shape in textShapes)
                changed |= TrySetWordWrap(shape, targetEnabled.Value);
            return changed;
        }

        /// <summary>
        /// A group adds its members, never itself. If the type cannot be read the shape is still
        /// checked for a text frame.
        /// </summary>
        private static void CollectTextWrapCandidates(Shape shape, List<Shape> candidates)
        {
            try
            {
                int type = Convert.ToInt32(shape.Type);
                if (type == MsoGroup)
                {
                    dynamic groupItems = shape.GroupItems;
                    int count = Convert.ToInt32(groupItems.Count);
                    for (int i = 1; i <= count; i++)
                        CollectTextWrapCandidates((Shape)groupItems.Item(i), candidates);
                    return;
                }
            }
            catch { }

            if (PowerPointTextFrameSupport.HasTextFrame(shape))
                candidates.Add(shape);
        }

        private static bool TryReadWordWrap(Shape shape, out bool enabled)
        {
            enabled = false;
            try
            {
                // TextFrame.WordWrap is an MsoTriState where msoTrue is -1, so any non-zero value
                // counts as on.
                enabled = Convert.ToInt32(shape.TextFrame.WordWrap) != 0;
                return true;
            }
            catch { }

            try
            {
                dynamic textFrame = shape.TextFrame2;
                enabled = Convert.ToInt32(textFrame.WordWrap) != Convert.ToInt32(MsoTriState.msoFalse);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Both text frame interfaces are set so they agree; success means at least one accepted
        /// the value.
        /// </summary>
        private static bool TrySetWordWrap(Shape shape, bool enabled)
        {
            MsoTriState state = enabled ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            bool updated = false;
            try
            {
                shape.TextFrame.WordWrap = state;
                updated = true;
            }
            catch { }

            try
            {
                dynamic textFrame = shape.TextFrame2;
                textFrame.WordWrap = state;
                updated = true;
            }
            catch { }
            return updated;
        }

        /// <summary>
        /// Candidate ExecuteMso ids per tool, in the order they are tried; an unknown tool gets an
        /// empty array.
        /// </summary>
        private static string[] NativeToolIds(string tool)
        {
            switch (tool)
            {
                case "rectangle": return new[] { "ShapeRectangle", "Rectangle", "ShapesRectangle" };
                case "oval": return new[] { "ShapeOval", "Oval", "ShapesOval" };
                case "line": return new[] { "ShapeStraightConnector", "ShapeLine", "Line", "ShapesLine" };
                case "arrowLine": return new[] { "ShapeStraightConnectorArrow", "ShapeLineArrow", "LineArrow", "ShapesLineArrow" };
                case "textBox": return new[] { "TextBoxInsertHorizontal", "TextBoxInsert", "ShapeTextBox", "TextBox" };
                case "fillEyedropper": return new[] { "EyedropperFill", "EyedropperRecolor", "Eyedropper" };
                case "textEyedropper": return new[] { "EyedropperFillText", "Eyedropper" };
                default: return new string[0];
            }
        }

        /// <summary>
        /// Picks up the formatting of the first selected shape only, for a later apply.
        /// </summary>
        private bool CopySelectedShapeStyle()
        {
            List<Shape> selected = SelectedShapes();
            if (selected.Count == 0)
                return false;

            try
            {
                selected[0].PickUp();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the picked-up formatting to each selected shape; true if at least one accepted
        /// it.
        /// </summary>
        private bool ApplyStyleToSelectedShapes()
        {
            List<Shape> selected = SelectedShapes();
            if (selected.Count == 0)
                return false;

            bool any = false;
            foreach (Shape shape in selected)
            {
                try
                {
                    shape.Apply();
                    any = true;
                }
                catch { }
            }
            return any;
        }

        private bool ClearFillFromSelectedShapes()
        {
            bool changed = false;
            foreach (Shape shape in SelectedShapes())
                changed |= ClearShapeFill(shape);
            return changed;
        }

        /// <summary>
        /// The parameter is dynamic so group items, read through late binding, can be passed
        /// straight back in. Fills are hidden, not reset, and groups report true if any member
        /// changed.
        /// </summary>
        private bool ClearShapeFill(dynamic shape)
        {
            try
            {
                int type = Convert.ToInt32(shape.Type);
                if (type == MsoGroup)
                {
                    bool changed = false;
                    dynamic groupItems = shape.GroupItems;
                    int count = Convert.ToInt32(groupItems.Count);
                    for (int i = 1; i <= count; i++)
                        changed |= ClearShapeFill(groupItems.Item(i));
                    return changed;
                }
            }
            catch { }

            try
            {
                shape.Fill.Visible = MsoTriState.msoFalse;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A single shape is aligned to the slide edges and center; two or more are aligned to
        /// their shared bounding box. For shapes at Left 10 Width 20 and Left 50 Width 30 the box
        /// runs from 10 to 80, so centerH puts the first at 45 - 10 = 35.
        /// </summary>
        private void Align(string type)
        {
            List<Shape> shapes = SelectedShapes();
            if (shapes.Count == 0) return;
            double left, top, right, bottom, slideCenter, slideMiddle;
            if (shapes.Count < 2)
            {
                (double slideWidth, double slideHeight) = GetSlideSize();
                left = 0;
                top = 0;
                right = slideWidth;
                bottom = slideHeight;
                slideCenter = slideWidth / 2;
                slideMiddle = slideHeight / 2;
            }
            else
            {
                left = shapes.Min(s => (double)s.Left);
                top = shapes.Min(s => (double)s.Top);
                right = shapes.Max(s => (double)s.Left + s.Width);
                bottom = shapes.Max(s => (double)s.Top + s.Height);
                slideCenter = (left + right) / 2;
                slideMiddle = (top + bottom) / 2;
            }
            foreach (Shape shape in shapes)
            {
                try
                {
                    double width = shape.Width;
                    double height = shape.Height;
                    switch (type)
                    {
                        case "left": shape.Left = (float)left; break;
                        case "right": shape.Left = (float)(right - width); break;
                        case "top": shape.Top = (float)top; break;
                        case "bottom": shape.Top = (float)(bottom - height); break;
                        case "centerH": shape.Left = (float)(slideCenter - width / 2); break;
                        case "centerV": shape.Top = (float)(slideMiddle - height / 2); break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Keeps the leftmost and rightmost edges fixed and gives equal gaps between neighbours,
        /// ordered by Left. For Left 0 Width 10, Left 30 Width 10 and Left 100 Width 20 the gap is
        /// (120 - 0 - 40) / 2 = 40, giving Left 0, 50 and 100. Fewer than three shapes are left
        /// alone.
        /// </summary>
        private void DistributeHorizontal()
        {
            List<Shape> shapes = SelectedShapes();
            if (shapes.Count < 3) return;
            List<Shape> ordered = shapes.OrderBy(s => (double)s.Left).ToList();
            double start = ordered.First().Left;
            double end = ordered.Last().Left + ordered.Last().Width;
            double totalWidth = ordered.Sum(s => (double)s.Width);
            double gap = (end - start - totalWidth) / (ordered.Count - 1);
            double cursor = start;
            foreach (Shape shape in ordered)
            {
                try
                {
                    shape.Left = (float)cursor;
                    cursor += shape.Width + gap;
                }
                catch { }
            }
        }

        /// <summary>
        /// Same as DistributeHorizontal along the vertical axis: top and bottom edges stay fixed
        /// and gaps become equal, ordered by Top.
        /// </summary>
        private void DistributeVertical()
        {
            List<Shape> shapes = SelectedShapes();
            if (shapes.Count < 3) return;
            List<Shape> ordered = shapes.OrderBy(s => (double)s.Top).ToList();
            double start = ordered.First().Top;
            double end = ordered.Last().Top + ordered.Last().Height;
            double totalHeight = ordered.Sum(s => (double)s.Height);
            double gap = (end - start - totalHeight) / (ordered.Count - 1);
            double cursor = start;
            foreach (Shape shape in ordered)
            {
                try
                {
                    shape.Top = (float)cursor;
                    cursor += shape.Height + gap;
                }
                catch { }
            }
        }

        /// <summary>
        /// Each copy is moved back onto its source's position, placed one layer above it, and
        /// finally all copies become the selection; shapes that fail to duplicate are skipped.
        /// </summary>
        private void DuplicateInPlace()
        {
            List<Shape> selected = SelectedShapes();
            if (selected.Count == 0) return;
            var duplicated = new List<Shape>();
            foreach (Shape shape in selected)
            {
                try
                {
                    float originalLeft = shape.Left;
                    float originalTop = shape.Top;
                    Shape dup = shape.Duplicate()[1];
                    dup.Left = originalLeft;
                    dup.Top = originalTop;
                    MoveDuplicateJustAboveOriginal(shape, dup);
                    duplicated.Add(dup);
                }
                catch { }
            }
            SelectShapes(duplicated);
        }

        /// <summary>
        /// Moves the copy one step at a time, rereading both positions each pass because moving the
        /// copy can shift the source's index. The loop stops after 500 steps at most. For example,
        /// a source at 3 and a copy appended at 10 gives six send-backward steps until the copy
        /// sits at 4.
        /// </summary>
        private static void MoveDuplicateJustAboveOriginal(Shape original, Shape duplicate)
        {
            // The copy ends up exactly one layer above its source.
            try
            {
                int guard = 0;
                while (guard++ < 500)
                {
                    int originalZ = original.ZOrderPosition;
                    int duplicateZ = duplicate.ZOrderPosition;
                    int targetZ = originalZ + 1;
                    if (duplicateZ == targetZ)
                        return;
                    duplicate.ZOrder(duplicateZ > targetZ ? MsoZOrderCmd.msoSendBackward : MsoZOrderCmd.msoBringForward);
                }
            }
            catch { }
        }

        /// <summary>
        /// The first shape that selects replaces the selection and the rest are added. If none
        /// could be selected one by one, the whole set is selected by name through the slide's
        /// shape range, and failing that only the first shape.
        /// </summary>
        private void SelectShapes(IReadOnlyCollection<Shape> shapes)
        {
            if (shapes.Count == 0)
                return;

            MsoTriState replace = MsoTriState.msoTrue;
            bool selected = false;
            foreach (var shape in shapes)
            {
                try
                {
                    shape.Select(replace);
                    selected = true;
                    replace = MsoTriState.msoFalse;
                }
                catch { }
            }
            if (selected)
                return;

            try
            {
                dynamic slide = app.ActiveWindow.View.Slide;
                slide.Shapes.Range(shapes.Select(shape => (object)shape.Name).ToArray()).Select();
            }
            catch
            {
                try { shapes.First().Select(MsoTriState.msoTrue); } catch { }
            }
        }

        /// <summary>
        /// Unselects through the selection object; if that fails, selecting the slide itself moves
        /// the selection off the shapes.
        /// </summary>
        private void ClearShapeSelection()
        {
            try
            {
                dynamic selection = app.ActiveWindow.Selection;
                selection.Unselect();
                return;
            }
            catch { }

            try
            {
                dynamic slide = app.ActiveWindow.View.Slide;
                slide.Select();
            }
            catch { }
        }

        /// <summary>
        /// A repeated toggle while one is pending flips the requested state, so two quick presses
        /// return to the starting view. The first step runs now and the timer keeps polling until
        /// the view matches or the deadline passes.
        /// </summary>
        private bool ToggleMasterView()
        {
            try
            {
                bool estimatedMaster = IsExpectedMasterViewState(app.ActiveWindow, true);
                requestedMasterState = requestedMasterState.HasValue
                    ? !requestedMasterState.Value
                    : !estimatedMaster;
                masterViewTransitionDeadlineUtc = DateTime.UtcNow.AddMilliseconds(MasterViewTransitionTimeoutMs);
                AdvanceMasterViewTransition();
                if (requestedMasterState.HasValue)
                    masterViewTransitionTimer.Start();
                return true;
            }
            catch
            {
                CancelMasterViewTransition();
                return false;
            }
        }

        private void HandleMasterViewTransitionTick(object sender, EventArgs e)
        {
            AdvanceMasterViewTransition();
        }

        /// <summary>
        /// Each step first ends on a missing request or a passed deadline. A command already issued
        /// is awaited until the view matches it; then, if the view matches the request, the
        /// transition ends, otherwise one view command is sent. When that command fails the view
        /// type is set directly and the next tick checks the result.
        /// </summary>
        private void AdvanceMasterViewTransition()
        {
            if (!requestedMasterState.HasValue)
            {
                masterViewTransitionTimer.Stop();
                return;
            }

            if (DateTime.UtcNow >= masterViewTransitionDeadlineUtc)
            {
                CancelMasterViewTransition();
                return;
            }

            try
            {
                DocumentWindow window = app.ActiveWindow;
                bool actualMaster = IsExpectedMasterViewState(window, true);
                // The issued command has taken effect, so the request can be compared with the
                // real view again.
                if (issuedMasterState.HasValue && actualMaster == issuedMasterState.Value)
                    issuedMasterState = null;

                if (issuedMasterState.HasValue)
                    return;

                bool desiredMaster = requestedMasterState.Value;
                if (actualMaster == desiredMaster)
                {
                    CancelMasterViewTransition();
                    return;
                }

                string command = desiredMaster ? "ViewSlideMasterView" : "MasterViewClose";
                if (TryExecuteMso(command))
                {
                    issuedMasterState = desiredMaster;
                    return;
                }

                PpViewType fallback =
                    desiredMaster ? PpViewType.ppViewSlideMaster : PpViewType.ppViewNormal;
                try { window.ViewType = fallback; } catch { }
            }
            catch
            {
                CancelMasterViewTransition();
            }
        }

        /// <summary>
        /// Also used as the reset everywhere; after it the poll does nothing until a new toggle.
        /// </summary>
        private void CancelMasterViewTransition()
        {
            masterViewTransitionTimer.Stop();
            requestedMasterState = null;
            issuedMasterState = null;
            masterViewTransitionDeadlineUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Sets the view directly and discards any pending toggle so the poll cannot undo this
        /// change. Leaving master view when not in it succeeds at once. When the command fails, the
        /// view type is set and the result is whatever the window shows afterwards.
        /// </summary>
        private bool SetMasterView(bool master)
        {
            try
            {
                CancelMasterViewTransition();
                DocumentWindow window = app.ActiveWindow;
                if (master)
                {
                    if (TryExecuteMso("ViewSlideMasterView"))
                        return true;
                }
                else
                {
                    // Nothing to do when the window is already outside master view.
                    if (!IsExpectedMasterViewState(window, true))
                        return true;
                    if (TryExecuteMso("MasterViewClose"))
                        return true;
                }

                PpViewType fallback =
                    master ? PpViewType.ppViewSlideMaster : PpViewType.ppViewNormal;
                try { window.ViewType = fallback; } catch { }
                return IsExpectedMasterViewState(window, master)
                    || IsExpectedMasterViewState(window, master);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Works only on a shape selection with at least one shape; the whole range is flipped in
        /// one call.
        /// </summary>
        private bool FlipSelection(int flipCommand)
        {
            try
            {
                Selection selection = app.ActiveWindow.Selection;
                if (selection == null || selection.Type != PpSelectionType.ppSelectionShapes)
                    return false;
                ShapeRange shapes = selection.ShapeRange;
                if (shapes == null || shapes.Count <= 0)
                    return false;

                shapes.Flip((MsoFlipCmd)flipCommand);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the current guide visibility and sets the opposite.
        /// </summary>
        private bool ToggleGuides()
        {
            try
            {
                bool visible = Convert.ToInt32(app.DisplayGuides) == Convert.ToInt32(MsoTriState.msoTrue);
                app.DisplayGuides = visible ? MsoTriState.msoFalse : MsoTriState.msoTrue;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The window counts as master when either its own view type or its active pane's is a
        /// master view; unreadable values are -1, which no master type matches.
        /// </summary>
        private static bool IsExpectedMasterViewState(
            DocumentWindow window,
            bool expectedMaster)
        {
            bool actualMaster =
                IsMasterView(ReadViewType(window))
                || IsMasterView(ReadActivePaneViewType(window));
            return actualMaster == expectedMaster;
        }

        /// <summary>
        /// An open format pane is closed, which also drops pending automation and forgets the
        /// category. Otherwise the pane is opened and, if that worked, scheduled to expand its
        /// current category.
        /// </summary>
        private bool ToggleObjectFormatPane()
        {
            try
            {
                if (TryCloseVisibleObjectFormatPane())
                {
                    CancelFormatPaneAutomation();
                    formatPaneMajorCategoryIndex = -1;
                    return true;
                }

                bool executed = TryExecuteMso("ObjectFormatDialog");
                if (executed)
                    ScheduleFormatPaneAutomation(FormatPaneAutomationAction.ExpandCurrent);
                return executed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A visible pane moves to the next category; a hidden one is opened and then set to its
        /// first category. False only when the pane could not be opened.
        /// </summary>
        private bool CycleObjectFormatPaneCategory()
        {
            try
            {
                bool visible = IsObjectFormatPaneVisible();
                if (!visible && !TryExecuteMso("ObjectFormatDialog"))
                    return false;
                ScheduleFormatPaneAutomation(visible
                    ? FormatPaneAutomationAction.CycleCategory
                    : FormatPaneAutomationAction.SelectFirstCategory);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans every command bar, 1-based, for a visible bar whose name marks it as the object
        /// format pane.
        /// </summary>
        private bool IsObjectFormatPaneVisible()
        {
            try
            {
                dynamic bars = app.CommandBars;
                int count = Convert.ToInt32(bars.Count);
                for (int index = 1; index <= count; index++)
                {
                    dynamic bar = bars.Item(index);
                    if (IsObjectFormatCommandBar(bar) && Convert.ToBoolean(bar.Visible))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The window handle is read now, on the calling thread; a failed read or a zero handle
        /// schedules nothing. A new schedule replaces any pending action and restarts the delay.
        /// </summary>
        private void ScheduleFormatPaneAutomation(FormatPaneAutomationAction action)
        {
            IntPtr powerPointWindow;
            try { powerPointWindow = new IntPtr(app.HWND); }
            catch { return; }
            if (powerPointWindow == IntPtr.Zero)
                return;

            lock (formatPaneAutomationSync)
            {
                pendingFormatPaneAction = action;
                pendingFormatPaneWindow = powerPointWindow;
                formatPaneAutomationTimer.Change(FormatPaneAutomationDelayMs, Timeout.Infinite);
            }
        }

        private void CancelFormatPaneAutomation()
        {
            lock (formatPaneAutomationSync)
            {
                pendingFormatPaneAction = FormatPaneAutomationAction.None;
                pendingFormatPaneWindow = IntPtr.Zero;
                formatPaneAutomationTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Takes the pending action and handle under the lock and marks execution, runs the
        /// automation outside the lock, then clears the flag and re-arms for 80 ms if another
        /// action arrived meanwhile. The category is stored only when the policy accepts it, and
        /// every run is logged.
        /// </summary>
        private void HandleFormatPaneAutomationTimer(object state)
        {
            FormatPaneAutomationAction action;
            IntPtr powerPointWindow;
            int preferredCategory;
            lock (formatPaneAutomationSync)
            {
                if (formatPaneAutomationExecuting)
                {
                    formatPaneAutomationTimer.Change(80, Timeout.Infinite);
                    return;
                }
                action = pendingFormatPaneAction;
                powerPointWindow = pendingFormatPaneWindow;
                preferredCategory = formatPaneMajorCategoryIndex;
                // A cancelled or already consumed action leaves nothing to do.
                if (action == FormatPaneAutomationAction.None || powerPointWindow == IntPtr.Zero)
                    return;
                pendingFormatPaneAction = FormatPaneAutomationAction.None;
                pendingFormatPaneWindow = IntPtr.Zero;
                formatPaneAutomationExecuting = true;
            }

            bool success = false;
            int selectedCategory = -1;
            int expandedCount = 0;
            try
            {
                switch (action)
                {
                    case FormatPaneAutomationAction.ExpandCurrent:
                        success = ObjectFormatPaneAutomation.TryExpandCurrentCategory(powerPointWindow, out expandedCount);
                        break;
                    case FormatPaneAutomationAction.SelectFirstCategory:
                        success = ObjectFormatPaneAutomation.TrySelectFirstCategory(
                            powerPointWindow, out selectedCategory, out expandedCount);
                        break;
                    case FormatPaneAutomationAction.CycleCategory:
                        success = ObjectFormatPaneAutomation.TryCycleCategory(
                            powerPointWindow, preferredCategory, out selectedCategory, out expandedCount);
                        break;
                }
            }
            catch
            {
                success = false;
            }
            finally
            {
                lock (formatPaneAutomationSync)
                {
                    formatPaneAutomationExecuting = false;
                    if (pendingFormatPaneAction != FormatPaneAutomationAction.None)
                        formatPaneAutomationTimer.Change(80, Timeout.Infinite);
                }
            }

            if (ObjectFormatPaneAutomationPolicy.IsSupportedCategoryIndex(selectedCategory))
            {
                lock (formatPaneAutomationSync)
                    formatPaneMajorCategoryIndex = selectedCategory;
            }
            AddInLog.Write("format pane action=" + action + " success=" + success
                + " category=" + selectedCategory + " expanded=" + expandedCount);
        }

        /// <summary>
        /// Hides the first visible format pane bar found and reports whether one was hidden.
        /// </summary>
        private bool TryCloseVisibleObjectFormatPane()
        {
            try
            {
                dynamic bars = app.CommandBars;
                int count = Convert.ToInt32(bars.Count);
                for (int index = 1; index <= count; index++)
                {
                    dynamic bar = bars.Item(index);
                    if (!IsObjectFormatCommandBar(bar) || !Convert.ToBoolean(bar.Visible))
                        continue;

                    bar.Visible = false;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Both the internal and the localized bar names are checked, so the match works in more
        /// than one UI language.
        /// </summary>
        private static bool IsObjectFormatCommandBar(dynamic bar)
        {
            string name = ReadCommandBarText(bar, "Name");
            string localName = ReadCommandBarText(bar, "NameLocal");
            return IsObjectFormatCommandBarName(name) || IsObjectFormatCommandBarName(localName);
        }

        /// <summary>
        /// Reads Name or NameLocal through late binding; any failure or null gives an empty string.
        /// </summary>
        private static string ReadCommandBarText(dynamic bar, string propertyName)
        {
            try
            {
                object value = propertyName == "Name" ? bar.Name : bar.NameLocal;
                return Convert.ToString(value) ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Exact English pane names match first. Names mentioning background, in English or
        /// Chinese, are rejected so the slide background pane is never treated as the object pane.
        /// Otherwise a name matches when it contains format together with object, shape, picture or
        /// chart, checked in English and in their Chinese counterparts.
        /// </summary>
        private static bool IsObjectFormatCommandBarName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            if (value.Equals("Format Object", StringComparison.OrdinalIgnoreCase)
                || value.Equals("Format Shape", StringComparison.OrdinalIgnoreCase)
                || value.Equals("Format Picture", StringComparison.OrdinalIgnoreCase)
                || value.Equals("Format Chart Area", StringComparison.OrdinalIgnoreCase))
                return true;

            if (value.IndexOf("Background", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("背景", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            string normalized = value.ToLowerInvariant();
            return ((normalized.IndexOf("format", StringComparison.OrdinalIgnoreCase) >= 0
                    && (normalized.IndexOf("object", StringComparison.OrdinalIgnoreCase) >= 0
                        || normalized.IndexOf("shape", StringComparison.OrdinalIgnoreCase) >= 0
                        || normalized.IndexOf("picture", StringComparison.OrdinalIgnoreCase) >= 0
                        || normalized.IndexOf("chart", StringComparison.OrdinalIgnoreCase) >= 0))
                || (value.IndexOf("格式", StringComparison.OrdinalIgnoreCase) >= 0
                    && (value.IndexOf("对象", StringComparison.OrdinalIgnoreCase) >= 0
                        || value.IndexOf("形状", StringComparison.OrdinalIgnoreCase) >= 0
                        || value.IndexOf("图片", StringComparison.OrdinalIgnoreCase) >= 0
                        || value.IndexOf("图表", StringComparison.OrdinalIgnoreCase) >= 0)));
        }

        /// <summary>
        /// Returns -1 when the source has no readable view type.
        /// </summary>
        private static int ReadViewType(dynamic source)
        {
            try { return Convert.ToInt32(source.ViewType); }
            catch { return -1; }
        }

        private static int ReadActivePaneViewType(DocumentWindow window)
        {
            try { return ReadViewType(window.ActivePane); }
            catch { return -1; }
        }

        /// <summary>
        /// Notes, handout, title and thumbnail master views count as master as well as the slide
        /// master.
        /// </summary>
        private static bool IsMasterView(int viewType)
        {
            var value = (PpViewType)viewType;
            return value == PpViewType.ppViewSlideMaster
                || value == PpViewType.ppViewNotesMaster
                || value == PpViewType.ppViewHandoutMaster
                || value == PpViewType.ppViewTitleMaster
                || value == PpViewType.ppViewMasterThumbnails;
        }

        /// <summary>
        /// Falls back to 960 by 540 points, a 16:9 size, when the presentation's page setup cannot
        /// be read.
        /// </summary>
        private (double Width, double Height) GetSlideSize()
        {
            try
            {
                PageSetup page = app.ActivePresentation.PageSetup;
                return (page.SlideWidth, page.SlideHeight);
            }
            catch
            {
                return (960, 540);
            }
        }
    }
}
