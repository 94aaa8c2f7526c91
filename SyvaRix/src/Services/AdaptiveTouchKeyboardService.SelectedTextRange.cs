/*
 * Turns the active window's selection into an editable text range, from selected text or one shape
 * with a text frame, and throws otherwise.
 */
using System;
using System.Windows.Forms;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private dynamic GetSelectedTextRange()
    {
        dynamic selection = _ppt.Application.ActiveWindow.Selection;
        dynamic type = Convert.ToInt32(selection.Type);
        if (type == SelectionText) return selection.TextRange;
        if (type == SelectionShapes)
        {
            dynamic shapeRange = selection.ShapeRange;
            // Several selected shapes reach the exception, since no single range can be picked.
            if (Convert.ToInt32(shapeRange.Count) == 1)
            {
                // The shape collection is indexed from 1.
                dynamic shape = shapeRange.Item(1);
                if (Convert.ToInt32(shape.HasTextFrame) == MsoTrue) return shape.TextFrame.TextRange;
            }
        }
        throw new InvalidOperationException("当前选择不包含可编辑文本");
    }
}
