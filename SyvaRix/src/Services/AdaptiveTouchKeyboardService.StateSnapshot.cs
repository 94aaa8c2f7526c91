/*
 * Takes a snapshot of what PowerPoint is doing and turns it into the keyboard state the touch UI
 * shows. It checks in order: the connection, open presentations, a running slide show, and finally
 * the edit window's selection type. It returns at the first match, with a context such as
 * disconnected, empty, slideshow, text, textBox, shape, image or slide. On the edit path it also
 * refreshes the selection items, colour data, object properties and move-state fields that State
 * later copies in. An exception in any COM call yields a busy state instead of escaping.
 */
using System;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    public AdaptiveTouchKeyboardState CaptureState()
    {
        try
        {
            // Called on every capture, before anything is read from PowerPoint.
            TryExpireContinuousGesture();
            // Connect(false) is tried on each capture. If it fails, or there is no Application
            // object, the disconnected state is returned.
            if (!_ppt.Connect(false) || _ppt.Application is null)
            {
                return State("disconnected", "等待 PowerPoint", "none", "未连接", false, false, 0, 0, 100, 0, "请先打开 PowerPoint");
            }
            dynamic app = _ppt.Application;
            int presentationCount = Convert.ToInt32(app.Presentations.Count);
            if (presentationCount < 1)
            {
                return State("empty", "尚未打开文稿", "none", "等待文稿", true, false, 0, 0, 100, 0, "打开或新建一个演示文稿");
            }
            int slideshowCount = Convert.ToInt32(app.SlideShowWindows.Count);
            if (slideshowCount > 0)
            {
                dynamic slideShowWindow = app.SlideShowWindows.Item(1);
                dynamic view = slideShowWindow.View;
                dynamic show = slideShowWindow.Presentation;
                int slideCount = Convert.ToInt32(show.Slides.Count);
                // CurrentShowPosition is clamped to 1..slideCount, with an upper bound of at least
                // 1. Position 7 in a 5-slide show reports 5, and a show with no slides reports 1.
                int idx = Math.Clamp((int)Convert.ToInt32(view.CurrentShowPosition), 1, Math.Max(1, slideCount));
                return State("slideshow", "正在放映", "pages", "旋转翻页", true, true, idx, slideCount, 100, 0, "已自动切换到放映控制");
            }
            dynamic presentation = app.ActivePresentation;
            dynamic window = app.ActiveWindow;
            string presentationKey = GetPresentationColorKey(presentation);
            CanvasMetrics metrics = GetCanvasMetrics(presentation, window);
            // Cleared before the selection is read, so a state for a slide or text selection never
            // carries a move state or properties left over from an earlier shape selection.
            _currentObjectMoveState = null;
            _currentObjectProperties = null;
            int slideCountEdit = Convert.ToInt32(presentation.Slides.Count);
            int slideIndex = 1;
            // Falls back to slide 1 when the view's slide cannot be read.
            try
            {
                slideIndex = Convert.ToInt32(window.View.Slide.SlideIndex);
            }
            catch { }
            CaptureSelectionItems(presentationKey, slideIndex);
            int zoomEdit = 100;
            try
            {
                // Zoom is clamped to 10..400; if it cannot be read, 100 is kept.
                zoomEdit = Math.Clamp((int)Convert.ToInt32(window.View.Zoom), 10, 400);
            }
            catch { }
            dynamic selection = window.Selection;
            int type = Convert.ToInt32(selection.Type);
            int selectedCount = 0;
            // A text selection gets the font size ring and one selected item, plus a key and line
            // count for the selected text.
            if (type == SelectionText)
            {
                EnsureColorData(presentation);
                _currentObjectProperties = CaptureObjectProperties(selection, type);
                string textSelectionKey = BuildTextSelectionKey(presentationKey, slideIndex, type, selection);
                int textLineCount = ReadSelectedTextBoxLineCount(selection);
                return State("text", "文本编辑", "fontSize", "旋转调字号", true, false, slideIndex, slideCountEdit, zoomEdit, 1, "文本工具已就绪", textSelectionKey, textLineCount);
            }
            if (type == SelectionShapes)
            {
                dynamic objectSelection = selection.ShapeRange;
                _currentObjectMoveState = CaptureObjectMoveState(objectSelection, metrics);
                EnsureColorData(presentation);
                _currentObjectProperties = CaptureObjectProperties(selection, type);
                selectedCount = Convert.ToInt32(objectSelection.Count);
                string selectionKey = BuildShapeSelectionKey(presentationKey, slideIndex, type, objectSelection);
                int selectionLineCount = 0;
                string mode = "shape";
                // With several shapes selected, the mode stays shape and the label shows the
                // count. Only a single shape is examined for picture or text content.
                string label = selectedCount > 1 ? $"已选 {selectedCount} 个对象" : "形状对象";
                if (selectedCount == 1)
                {
                    dynamic item = objectSelection.Item(1);
                    int shapeType = Convert.ToInt32(item.Type);
                    // Linked and embedded pictures become the image context.
                    if (shapeType == ShapeLinkedPicture || shapeType == ShapePicture)
                    {
                        mode = "image";
                        label = "图片对象";
                    }
                    else
                    {
                        try
                        {
                            // A shape counts as a text box when its text frame holds text or its
                            // type is text box. If reading the text frame throws, it stays a plain
                            // shape.
                            bool hasText = Convert.ToInt32(item.HasTextFrame) == MsoTrue
                                && Convert.ToInt32(item.TextFrame2.HasText) == MsoTrue;
                            if (hasText || shapeType == ShapeTextBox)
                            {
                                mode = "textBox";
                                label = "文本框";
                                selectionLineCount = ReadTextBoxLineCount(item);
                            }
                        }
                        catch { }
                    }
                }
                // Text boxes get the font size ring; shapes and images get the object size ring.
                if (string.Equals(mode, "textBox", StringComparison.Ordinal))
                {
                    return State(mode, label, "fontSize", "旋转调字号", true, false, slideIndex, slideCountEdit, zoomEdit, selectedCount, "文本框字号工具已就绪", selectionKey, selectionLineCount);
                }
                return State(mode, label, "objectSize", "旋转调尺寸", true, false, slideIndex, slideCountEdit, zoomEdit, selectedCount, "对象工具已就绪", selectionKey, selectionLineCount);
            }
            // Any other selection type, including no selection, is treated as page editing with
            // zero selected.
            return State("slide", "页面编辑", "zoom", "旋转调缩放", true, false, slideIndex, slideCountEdit, zoomEdit, 0, "页面工具已就绪");
        }
        catch
        {
            // A COM error anywhere above ends here with the busy state.
            return State("busy", "PowerPoint 正忙", "none", "暂不可用", true, false, 0, 0, 100, 0, "请关闭弹窗后重试");
        }
    }
}
