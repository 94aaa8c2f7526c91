/*
 * Decides whether the current selection can receive a text eyedropper result. A text selection
 * qualifies, and so does a shapes selection holding exactly one shape that has a text frame. Any
 * failure to reach PowerPoint or to read the selection returns false.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public bool HasTextEyedropperTargetSelection()
    {
        try
        {
            if (!Connect(false))
            {
                return false;
            }

            dynamic selection = Application.ActiveWindow.Selection;
            int selectionType = Convert.ToInt32(selection.Type);

            if (selectionType == ppSelectionText)
            {
                return true;
            }

            if (selectionType != ppSelectionShapes)
            {
                return false;
            }

            dynamic selectionRange = selection.ShapeRange;
            if (Convert.ToInt32(selectionRange.Count) != 1)
            {
                return false;
            }

            dynamic shape = selectionRange.Item(1);
            try
            {
                // If HasTextFrame is zero or cannot be read, the shape still qualifies when
                // TextFrame2 can be read without an exception.
                if (Convert.ToInt32(shape.HasTextFrame) != 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                _ = shape.TextFrame2;
                return true;
            }
            catch
            {
            }
        }
        catch
        {
        }

        return false;
    }
}
