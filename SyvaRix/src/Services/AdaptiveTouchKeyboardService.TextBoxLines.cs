/*
 * Counts the text lines of the selected text box by trying several late-bound property paths in
 * turn, with line counting itself done by ReadTextRangeLineCount. The selection's first shape is
 * tried first, then the parent of TextRange2, then the parent of TextRange; within a shape,
 * TextFrame2 comes before TextFrame. A path that throws passes control to the next one.
 */
using System;

namespace SyvaRix.Services
{
    internal sealed partial class AdaptiveTouchKeyboardService
    {
        private static int ReadSelectedTextBoxLineCount(dynamic selectionObject)
        {
            dynamic selection = selectionObject;
            try
            {
                dynamic shapeRange = selection.ShapeRange;
                // Item is 1-based here; an empty ShapeRange skips to the text-range paths.
                if (Convert.ToInt32(shapeRange.Count) > 0)
                {
                    // Returned even when 0, so the later paths run only if this one throws.
                    return ReadTextBoxLineCount(shapeRange.Item(1));
                }
            }
            catch
            {
            }

            try
            {
                dynamic textRange2 = selection.TextRange2;
                dynamic parent = textRange2.Parent;
                return ReadTextRangeLineCount(parent.TextRange);
            }
            catch
            {
            }

            try
            {
                dynamic textRange = selection.TextRange;
                dynamic parent = textRange.Parent;
                return ReadTextRangeLineCount(parent.TextRange);
            }
            catch
            {
                // Zero means every path failed.
                return 0;
            }
        }

        private static int ReadTextBoxLineCount(dynamic shapeObject)
        {
            dynamic shape = shapeObject;
            try
            {
                dynamic textFrame2 = shape.TextFrame2;
                int count = ReadTextRangeLineCount(textFrame2.TextRange);
                // A zero count also falls through to the older TextFrame path.
                if (count > 0)
                {
                    return count;
                }
            }
            catch
            {
            }

            try
            {
                dynamic textFrame = shape.TextFrame;
                dynamic textRange = textFrame.TextRange;
                return ReadTextRangeLineCount(textRange);
            }
            catch
            {
                return 0;
            }
        }
    }
}
