/*
 * Helpers for colour statistics and exact colour replacement. TryCollectColor and TryCollectRgb
 * count how often each RGB value occurs and remember the order in which each colour was first
 * seen, using a shared counter passed by ref. ReplaceExactRgbInShapes walks a shape collection,
 * recursing into groups. For each non-group shape it applies table-cell and shape-level
 * replacement and adds up how many objects changed. Failures are tallied in result.SkippedObjects
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void TryCollectColor(
        dynamic format,
        Dictionary<int, (int Count, int Order)> counts,
        ref int order)
    {
        try
        {
            // A hidden fill or line is skipped so colours that are not shown are not counted.
            if (Convert.ToInt32(format.Visible) == 0) return;
            TryCollectRgb(format.ForeColor.RGB, counts, ref order);
        }
        catch
        {
        }
    }

    private static void TryCollectRgb(
        object raw,
        Dictionary<int, (int Count, int Order)> counts,
        ref int order)
    {
        // Null and non-numeric values are ignored.
        if (raw == null) return;
        int rgb;
        try { rgb = Convert.ToInt32(raw); }
        catch { return; }
        // Only values from 0 to 0xFFFFFF are counted; anything outside that 24-bit range is
        // dropped.
        if (rgb < 0 || rgb > 0xFFFFFF) return;
        // A colour's Order is fixed when it is first seen, and the counter only advances for new
        // colours. For colours A, B, A the result is A=(2,0), B=(1,1), and order ends at 2.
        if (counts.TryGetValue(rgb, out var existing))
            counts[rgb] = (existing.Count + 1, existing.Order);
        else
            counts[rgb] = (1, order++);
    }

    private int ReplaceExactRgbInShapes(
        dynamic shapes,
        IReadOnlyDictionary<int, int> replacements,
        ThemeApplyResult result)
    {
        var changed = 0;
        try
        {
            int count = shapes.Count;
            for (var i = 1; i <= count; i++)
            {
                dynamic shape = null;
                try
                {
                    shape = shapes.Item(i);
                    var shapeType = (int)shape.Type;
                    // A group is handled by recursing into its GroupItems and adding their
                    // changes. The continue skips the table and shape steps for the group itself.
                    if (shapeType == msoGroup)
                    {
                        dynamic group = null;
                        try
                        {
                            group = shape.GroupItems;
                            changed += (int)ReplaceExactRgbInShapes(group, replacements, result);
                        }
                        finally
                        {
                            ReleaseComReference(group);
                        }
                        continue;
                    }

                    // Every changed table cell counts once, and the shape's own fill, line or text
                    // counts as one more.
                    changed += (int)ReplaceExactRgbInTable(shape, replacements, result);
                    if (ReplaceExactRgbInShape(shape, replacements))
                        changed++;
                }
                catch
                {
                    // A failing shape adds one skip and the loop goes on; the outer catch adds one
                    // skip if the collection itself cannot be read.
                    result.SkippedObjects++;
                }
                finally
                {
                    // Each item is released after use, whatever the outcome.
                    ReleaseComReference(shape);
                }
            }
        }
        catch
        {
            result.SkippedObjects++;
        }
        return changed;
    }
}
