/*
 * Hides the fill of a shape and descends into groups so that each member's fill is hidden; returns
 * whether any fill was hidden.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool ClearShapeFill(dynamic shape)
    {
        try
        {
            // If Type cannot be read, the empty catch falls through and the shape is handled as a
            // single shape.
            if (Convert.ToInt32(shape.Type) == msoGroup)
            {
                bool changed = false;
                dynamic items = shape.GroupItems;
                for (int i = 1; i <= Convert.ToInt32(items.Count); i++)
                {
                    // Once any member succeeds, |= keeps the result true. A group with no members
                    // returns false.
                    changed |= ClearShapeFill(items.Item(i));
                }
                return changed;
            }
        }
        catch
        {
        }

        try
        {
            shape.Fill.Visible = msoFalse;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
