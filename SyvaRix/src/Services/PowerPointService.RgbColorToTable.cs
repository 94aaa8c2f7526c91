/*
 * Fills table cells with one colour. When the shape holds a table, only the selected cells are
 * recoloured, or every cell if none is selected. It returns false for a non-table or when the
 * table cannot be read, so the caller can treat the shape as an ordinary one.
 */
using System;
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool TryApplyRgbColorToTable(dynamic shape, int rgb, float transparency, ThemeFillResult result)
    {
        try
        {
            if (Convert.ToInt32(shape.HasTable) != msoTrue) return false;

            dynamic table = shape.Table;
            int rows = Convert.ToInt32(table.Rows.Count);
            int columns = Convert.ToInt32(table.Columns.Count);
            // A first pass collects the selected cells; a cell whose Selected flag cannot be read
            // is treated as unselected.
            HashSet<(int r, int c)> selectedCells = new();
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= columns; c++)
                {
                    try
                    {
                        if (Convert.ToBoolean(table.Cell(r, c).Selected))
                            selectedCells.Add((r, c));
                    }
                    catch
                    {
                    }
                }
            }

            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= columns; c++)
                {
                    // An empty selection set means the whole table. For a 3x4 table with two
                    // selected cells, 2 cells are updated; with none selected, all 12 are.
                    if (selectedCells.Count > 0 && !selectedCells.Contains((r, c))) continue;

                    try
                    {
                        dynamic fill = table.Cell(r, c).Shape.Fill;
                        fill.Visible = msoTrue;
                        fill.ForeColor.RGB = rgb;
                        fill.Transparency = transparency;
                        result.UpdatedObjects++;
                        result.FillObjects++;
                    }
                    catch
                    {
                        // A failing cell is counted and the rest continue, and the method still
                        // returns true.
                        result.FailedObjects++;
                    }
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
