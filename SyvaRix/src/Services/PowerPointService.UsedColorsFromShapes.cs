/*
 * Walks a shape collection and tallies the colors it uses into counts, recursing into groups. For
 * each shape that is not a group, it samples the fill, the line, the font color of the text range
 * and any table cells. Each step has its own catch, so one unreadable part does not stop the rest.
 */
using Microsoft.Win32;
using System;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// order is passed by ref so one counter advances through nested groups and tables, giving a
    /// single sequence across the whole walk.
    /// </summary>
    private static void CollectUsedColorsFromShapes(dynamic shapes, System.Collections.Generic.Dictionary<int, (int Count, int Order)> counts, ref int order)
    {
        try
        {
            var count = Convert.ToInt32(shapes.Count);
            for (var index = 1; index <= count; index++)
            {
                dynamic? shape = null;
                try
                {
                    shape = shapes.Item(index);
                    // A group contributes only its members; the continue skips sampling the group
                    // shape itself.
                    if (Convert.ToInt32(shape.Type) == msoGroup)
                    {
                        dynamic? groupItems = null;
                        try
                        {
                            groupItems = shape.GroupItems;
                            CollectUsedColorsFromShapes(groupItems, counts, ref order);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            ReleaseComReference(groupItems);
                        }

                        continue;
                    }

                    try { TryCollectColor(shape.Fill, counts, ref order); } catch { }
                    try { TryCollectColor(shape.Line, counts, ref order); } catch { }
                    try
                    {
                        // The font color is read from the whole text range, so each shape gives
                        // one text color value.
                        var hasText = Convert.ToInt32(shape.HasTextFrame) != 0 && Convert.ToInt32(shape.TextFrame.HasText) != 0;
                        if (hasText)
                        {
                            TryCollectRgb(shape.TextFrame.TextRange.Font.Color.RGB, counts, ref order);
                        }
                    }
                    catch
                    {
                    }

                    CollectUsedColorsFromTable(shape, counts, ref order);
                }
                catch
                {
                }
                finally
                {
                    // Released in finally for every shape, including groups left through continue.
                    ReleaseComReference(shape);
                }
            }
        }
        catch
        {
        }
    }
}
