/*
 * Applies a gradient to one shape and adds the outcome to the shared result. Groups recurse into
 * each member, and tables are handed to TryApplyGradientToTable. Lines are counted as failed
 * without being filled. Any other shape has its Fill configured.
 */
using System;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ApplyGradientToShape(dynamic shape, GradientFillDefinition definition, ThemeFillResult result)
    {
        if (IsGroupShape(shape))
        {
            try
            {
                dynamic groupItems = shape.GroupItems;
                dynamic countValue = Convert.ToInt32(groupItems.Count);
                // If reading a member throws outside the guards of the recursive call, the loop
                // stops and the group adds one failure on top of the counts its earlier members
                // already added.
                for (int index = 1; index <= countValue; index++)
                {
                    ApplyGradientToShape(groupItems.Item(index), definition, result);
                }
            }
            catch
            {
                result.FailedObjects++;
            }

            return;
        }

        if (TryApplyGradientToTable(shape, definition, result))
        {
            return;
        }

        try
        {
            // A Type that can't be read is ignored, and the fill is still attempted.
            if (Convert.ToInt32(shape.Type) == msoLine)
            {
                result.FailedObjects++;
                return;
            }
        }
        catch
        {
        }

        try
        {
            if (TryConfigureGradient(shape.Fill, definition))
            {
                result.UpdatedObjects++;
                result.FillObjects++;
            }
            else
            {
                result.FailedObjects++;
            }
        }
        catch
        {
            result.FailedObjects++;
        }
    }
}
