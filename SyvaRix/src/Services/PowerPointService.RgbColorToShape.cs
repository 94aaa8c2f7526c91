/*
 * Recolours one shape with an RGB value and transparency and updates the counts in
 * ThemeFillResult. Groups recurse into their members. In context-aware mode, tables go to
 * TryApplyRgbColorToTable and lines get a line colour. Other shapes get a solid fill, falling back
 * to a line colour when the fill cannot be set.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Security.Principal;
using System.Web;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ApplyRgbColorToShape(dynamic shape, int rgb, float transparency, bool contextAware, ThemeFillResult result)
    {
        // If listing a group's members throws, the group counts as one failure; members recoloured
        // before the throw keep the new colour.
        if (IsGroupShape(shape))
        {
            try
            {
                dynamic grp = shape.GroupItems;
                int n = Convert.ToInt32(grp.Count);
                for (int i = 1; i <= n; i++)
                    ApplyRgbColorToShape(grp.Item(i), rgb, transparency, contextAware, result);
            }
            catch { result.FailedObjects++; }
            return;
        }
        // A true result means the table was handled and its counts are already recorded.
        if (contextAware && TryApplyRgbColorToTable(shape, rgb, transparency, result))
            return;
        bool isLine = false;
        // Without context-aware mode, lines are not detected, so they go straight to the fill
        // attempt below.
        if (contextAware)
        {
            try
            {
                int t = Convert.ToInt32(shape.Type);
                isLine = t == msoLine;
            }
            catch { isLine = false; }
        }
        if (isLine)
        {
            // If setting the line colour throws, execution falls through to the fill attempt.
            try
            {
                shape.Line.Visible = msoTrue;
                shape.Line.ForeColor.RGB = rgb;
                // Line transparency is optional; the colour change still counts when it fails.
                try { shape.Line.Transparency = transparency; } catch { }
                result.UpdatedObjects++;
                result.LineObjects++;
                return;
            }
            catch { }
        }
        try
        {
            shape.Fill.Visible = msoTrue;
            shape.Fill.ForeColor.RGB = rgb;
            shape.Fill.Transparency = transparency;
            result.UpdatedObjects++;
            result.FillObjects++;
        }
        catch
        {
            // When the fill cannot be set, the line is tried. The shape counts as failed only when
            // both fail.
            try
            {
                shape.Line.Visible = msoTrue;
                shape.Line.ForeColor.RGB = rgb;
                try { shape.Line.Transparency = transparency; } catch { }
                result.UpdatedObjects++;
                result.LineObjects++;
            }
            catch { result.FailedObjects++; }
        }
    }
}
