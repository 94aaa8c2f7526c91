/*
 * Sets the theme color and brightness of the text in one shape, and recurses into group members.
 * Outcomes are tallied on the shared ThemeFillResult: each updated text shape adds to
 * UpdatedObjects and TextObjects, and each shape without text, or that rejects the change, adds to
 * FailedObjects. The newer TextFrame2 text API is tried first, and the older TextFrame is the
 * fallback.
 */
using System;
using System.Linq;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ApplyThemeTextColorToShape(dynamic shape, int themeColor, float brightness, ThemeFillResult result)
    {
        if (IsGroupShape(shape))
        {
            try
            {
                // GroupItems is 1-based, and each child goes back through this method, so counts
                // accumulate per child. If the group walk throws partway, one failure is added for
                // the group, and children already handled keep their counts.
                dynamic items = shape.GroupItems;
                int itemCount = Convert.ToInt32(items.Count);
                for (int itemIndex = 1; itemIndex <= itemCount; itemIndex++)
                {
                    ApplyThemeTextColorToShape(items.Item(itemIndex), themeColor, brightness, result);
                }
            }
            catch
            {
                result.FailedObjects++;
            }
            return;
        }

        try
        {
            // A shape with no text frame is counted as a failure, not skipped.
            if (Convert.ToInt32(shape.HasTextFrame) != msoTrue)
            {
                result.FailedObjects++;
                return;
            }
        }
        catch
        {
            result.FailedObjects++;
            return;
        }

        try
        {
            // Any exception here is swallowed so the TextFrame path below gets a try; a shape
            // counts as failed only if that path also reports no text or throws.
            if (Convert.ToInt32(shape.TextFrame2.HasText) == msoTrue)
            {
                dynamic color = shape.TextFrame2.TextRange.Font.Fill.ForeColor;
                color.ObjectThemeColor = themeColor;
                color.Brightness = brightness;
                result.UpdatedObjects++;
                result.TextObjects++;
                return;
            }
        }
        catch
        {
        }

        try
        {
            if (Convert.ToInt32(shape.TextFrame.HasText) != msoTrue)
            {
                result.FailedObjects++;
                return;
            }

            dynamic color = shape.TextFrame.TextRange.Font.Color;
            color.ObjectThemeColor = themeColor;
            color.Brightness = brightness;
            result.UpdatedObjects++;
            result.TextObjects++;
        }
        catch
        {
            result.FailedObjects++;
        }
    }
}
