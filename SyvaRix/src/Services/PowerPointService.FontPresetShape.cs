/*
 * Applies the Chinese and English preset fonts to one shape. Group members recurse, each table
 * cell's shape is handled like a shape, and any other shape goes through its text frames. Failures
 * are tallied in the result.
 */
using System;
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ApplyFontToShape(dynamic shape, string zhFont, string enFont, ISet<string> protectedFonts, FontApplyResult result)
    {
        const int msoGroup = 6;

        try
        {
            if ((int)shape.Type == msoGroup)
            {
                ApplyFontToShapes(shape.GroupItems, zhFont, enFont, protectedFonts, result);
                return;
            }
        }
        catch
        {
        }

        try
        {
            if (shape.HasTable != 0)
            {
                dynamic table = shape.Table;
                // If reading Type throws, the shape is treated as ungrouped. Row and column counts
                // are re-read through COM on each loop test, and a failing cell adds one failure
                // while the walk continues.
                for (int row = 1; row <= table.Rows.Count; row++)
                {
                    for (int col = 1; col <= table.Columns.Count; col++)
                    {
                        try
                        {
                            ApplyFontToShape(table.Cell(row, col).Shape, zhFont, enFont, protectedFonts, result);
                        }
                        catch
                        {
                            result.FailedObjects++;
                        }
                    }
                }

                return;
            }
        }
        catch
        {
        }

        bool applied = false;
        try
        {
            if (Convert.ToInt32(shape.HasTextFrame) != 0 && Convert.ToInt32(shape.TextFrame.HasText) != 0)
            {
                applied |= ApplyFontToTextRange(shape.TextFrame.TextRange, zhFont, enFont, protectedFonts, result);
            }
        }
        catch
        {
        }

        try
        {
            // TextFrame2 is tried only when the TextFrame attempt applied nothing, including when
            // that attempt threw partway through.
            if (!applied && Convert.ToInt32(shape.TextFrame2.HasText) != 0)
            {
                applied |= ApplyFontToTextRange(shape.TextFrame2.TextRange, zhFont, enFont, protectedFonts, result);
            }
        }
        catch
        {
        }

        // A shape counts as failed only when nothing was applied and TryHasText still reports
        // text.
        if (!applied && TryHasText(shape))
        {
            result.FailedObjects++;
        }
    }
}
