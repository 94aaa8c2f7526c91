/*
 * Applies a theme colour to one shape and recurses into groups. In context-aware mode it routes
 * tables to their cells and lines to their outline. Other shapes get a fill; if setting the fill
 * throws, context-aware mode tries the outline before counting a failure.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Win32;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ApplyThemeFillToShape(dynamic shape, int themeColor, bool cycleBrightness, bool contextAware, ThemeFillResult result, float? explicitBrightness = null)
    {
        if (IsGroupShape(shape))
        {
            try
            {
                // Group members go through this same method, so nested groups are walked to any
                // depth; only a failure to enumerate the group itself counts here.
                var items = shape.GroupItems;
                int count = Convert.ToInt32(items.Count);
                for (int index = 1; index <= count; index++)
                {
                    ApplyThemeFillToShape(items.Item(index), themeColor, cycleBrightness, contextAware, result, explicitBrightness);
                }
            }
            catch
            {
                result.FailedObjects++;
            }
            return;
        }

        if (contextAware && TryApplyThemeColorToTable(shape, themeColor, cycleBrightness, result, explicitBrightness))
        {
            return;
        }
        if (contextAware)
        {
            try
            {
                // If reading the type throws, the shape continues on to the fill path.
                if (Convert.ToInt32(shape.Type) == msoLine)
                {
                    if (TryApplyThemeColorToLine(shape, themeColor, cycleBrightness, explicitBrightness))
                    {
                        result.UpdatedObjects++;
                        result.LineObjects++;
                    }
                    else
                    {
                        result.FailedObjects++;
                    }
                    return;
                }
            }
            catch
            {
            }
        }

        // Brightness is read from the current fill before it is overwritten, so cycling steps from
        // the existing tone.
        var brightness = ResolveThemeBrightness(cycleBrightness, ReadThemeBrightness(shape), explicitBrightness);
        try
        {
            shape.Fill.Visible = msoTrue;
            shape.Fill.ForeColor.ObjectThemeColor = themeColor;
            shape.Fill.ForeColor.Brightness = brightness;
            result.UpdatedObjects++;
            result.FillObjects++;
        }
        catch
        {
            // A shape with no usable fill can still take the colour on its outline when
            // context-aware.
            if (contextAware && TryApplyThemeColorToLine(shape, themeColor, cycleBrightness, explicitBrightness))
            {
                result.UpdatedObjects++;
                result.LineObjects++;
            }
            else
            {
                result.FailedObjects++;
            }
        }
    }
}
