/*
 * Sets the text colour of the selection. A text selection is tried first through
 * TryApplyRgbColorToTextSelection. Otherwise the text of the whole shape range is coloured through
 * the TextFrame2 font fill, with the TextFrame font colour as a fallback. The counts are
 * all-or-nothing for the range.
 */
using System;
using System.Drawing;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public ThemeFillResult ApplyRgbTextColorToSelection(Color color, float opacity)
    {
        var result = new ThemeFillResult { SlotKey = "custom" };
        var rgb = color.R | (color.G << 8) | (color.B << 16);
        var transparency = 1f - Clamp(opacity, 0f, 1f);

        try
        {
            if (!Connect(false))
            {
                return result;
            }

            var selection = Application.ActiveWindow.Selection;
            var selectionType = (int)Convert.ToInt32(selection.Type);

            // A text selection counts as one object; any other selection counts its shape range.
            // If reading the shape range throws, the outer catch returns an empty result.
            result.SelectedObjects = selectionType == ppSelectionText
                ? 1
                : Convert.ToInt32(selection.ShapeRange.Count);
            if (result.SelectedObjects == 0)
            {
                return result;
            }

            // If the text path fails, execution falls through to the shape-range attempts below.
            if (selectionType == ppSelectionText &&
                TryApplyRgbColorToTextSelection(selection, rgb, transparency))
            {
                result.UpdatedObjects = 1;
                result.TextObjects = 1;
                return result;
            }

            try
            {
                // The TextFrame2 font fill takes both solid colour and transparency for every
                // shape in the range at once.
                var fill = selection.ShapeRange.TextFrame2.TextRange.Font.Fill;
                try { fill.Solid(); } catch { }
                fill.ForeColor.RGB = rgb;
                try { fill.Transparency = transparency; } catch { }
                result.UpdatedObjects = result.SelectedObjects;
                result.TextObjects = result.SelectedObjects;
                return result;
            }
            catch
            {
            }

            try
            {
                // This fallback sets the colour only, with no transparency.
                selection.ShapeRange.TextFrame.TextRange.Font.Color.RGB = rgb;
                result.UpdatedObjects = result.SelectedObjects;
                result.TextObjects = result.SelectedObjects;
                return result;
            }
            catch
            {
            }

            // When both attempts fail, every selected object counts as failed.
            result.FailedObjects = result.SelectedObjects;
            return result;
        }
        catch
        {
            return result;
        }
    }
}
