/*
 * Fills table cells with a gradient when the shape is a table. It returns false when the shape
 * isn't a table or the table can't be read, so the caller can fall back to a normal shape fill.
 * Cells reporting Selected are gathered first. If any are selected, only those are filled;
 * otherwise every cell is. Each cell's outcome is counted in the shared result.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool TryApplyGradientToTable(dynamic shape, GradientFillDefinition definition, ThemeFillResult result)
    {
        try
        {
            // HasTable must equal msoTrue exactly for the shape to be handled as a table here.
            if (Convert.ToInt32(shape.HasTable) != msoTrue)
            {
                return false;
            }

            dynamic table = shape.Table;
            int rows = Convert.ToInt32(table.Rows.Count);
            int cols = Convert.ToInt32(table.Columns.Count);
            // Selection is gathered in a first pass so that the fill pass can choose between the
            // selected cells and the whole table.
            var selectedCells = new HashSet<(int row, int col)>();

            for (int row = 1; row <= rows; row++)
            {
                for (int col = 1; col <= cols; col++)
                {
                    try
                    {
                        if (Convert.ToBoolean(table.Cell(row, col).Selected))
                        {
                            selectedCells.Add((row, col));
                        }
                    }
                    catch
                    {
                        // ignore non-selectable cells
                    }
                }
            }

            for (int row = 1; row <= rows; row++)
            {
                for (int col = 1; col <= cols; col++)
                {
                    // Example: in a 2x3 table with cells (1,2) and (2,2) selected, only those two
                    // cells are filled; with none selected, all six are.
                    if (selectedCells.Count > 0 && !selectedCells.Contains((row, col)))
                    {
                        continue;
                    }

                    try
                    {
                        if (TryConfigureGradient(table.Cell(row, col).Shape.Fill, definition))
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

            // Returns true once the table path has run, even if every cell failed, so the caller
            // does not also fill the table shape.
            return true;
        }
        catch
        {
            // Only the reads before the cell loops can land here, so false is returned before any
            // cell has been changed.
            return false;
        }
    }
}
