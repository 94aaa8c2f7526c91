/*
 * Counts the selected objects in the active window. A text selection counts as 1, a shape
 * selection counts its shapes, and any other selection type, missing connection or read failure
 * gives 0.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public int GetSelectionObjectCount()
    {
        try
        {
            if (!Connect(false))
            {
                return 0;
            }

            dynamic selection = Application.ActiveWindow.Selection;
            dynamic selectionType = Convert.ToInt32(selection.Type);
            if (selectionType == ppSelectionText)
            {
                return 1;
            }

            if (selectionType != ppSelectionShapes)
            {
                return 0;
            }

            // Math.Max keeps the result from going below zero.
            return Math.Max(0, Convert.ToInt32(selection.ShapeRange.Count));
        }
        catch
        {
            return 0;
        }
    }
}
