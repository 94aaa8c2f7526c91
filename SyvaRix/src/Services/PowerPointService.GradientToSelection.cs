/*
 * Applies a gradient to the current selection in the active PowerPoint window and reports counts
 * in a ThemeFillResult whose slot key is "gradient". A text selection gets the gradient on its
 * font fill. With textOnly set, the shape range's text gets it instead. Otherwise each selected
 * shape gets a fill gradient through ApplyGradientToShape, which adds to the same result.
 * ApplyTextGradientToSelection is the entry point with textOnly set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using SyvaRix.Models;
using SyvaRix.Services;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public ThemeFillResult ApplyGradientToSelection(GradientFillDefinition definition, bool textOnly = false)
    {
        ThemeFillResult result = new()
        {
            SlotKey = "gradient",
        };

        // A gradient needs at least two stops; with fewer, the result is returned with every count
        // left at its default.
        if (definition.Stops.Count < 2)
        {
            return result;
        }

        try
        {
            if (!Connect(false))
            {
                return result;
            }

            // 将文本选区和图形对象选区分开处理
            dynamic selection = Application.ActiveWindow.Selection;
            // A text selection is handled as a single object, whatever the value of textOnly.
            if (Convert.ToInt32(selection.Type) == ppSelectionText)
            {
                result.SelectedObjects = 1;
                if (TryConfigureGradient(selection.TextRange2.Font.Fill, definition))
                {
                    result.UpdatedObjects = 1;
                    result.TextObjects = 1;
                }
                else
                {
                    result.FailedObjects = 1;
                }

                return result;
            }
            else if (textOnly) // 直接选中了文本框
            {
                // All shapes in the range are configured in one call on their combined text, so
                // every selected shape is counted as updated or every one as failed.
                result.SelectedObjects = Convert.ToInt32(selection.ShapeRange.Count);
                try
                {
                    if (TryConfigureGradient(selection.ShapeRange.TextFrame2.TextRange.Font.Fill, definition))
                    {
                        result.UpdatedObjects = result.SelectedObjects;
                        result.TextObjects = result.SelectedObjects;
                    }
                    else
                    {
                        result.FailedObjects = result.SelectedObjects;
                    }
                }
                catch
                {
                    result.FailedObjects = result.SelectedObjects;
                }

                return result;
            }
        }
        catch
        {
            // Any exception in this block, including one from the selection-type check, returns
            // the result as it stands instead of falling through to the shape path.
            return result;
        }

        // Reached only when the selection is not text and textOnly is false.
        List<dynamic> selectedShapes = GetSelectedShapes();
        result.SelectedObjects = selectedShapes.Count;
        foreach (dynamic shape in selectedShapes)
        {
            ApplyGradientToShape(shape, definition, result);
        }

        return result;
    }

    public ThemeFillResult ApplyTextGradientToSelection(GradientFillDefinition definition)
    {
        return ApplyGradientToSelection(definition, true);
    }
}
