/*
 * Fills table cells with a theme colour: when any cells are selected only those change, otherwise
 * every cell does. It reports true once the shape is confirmed as a table, which lets
 * ApplyThemeFillToShape stop there. Each cell's success or failure is counted in the shared
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyvaRix.Models;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private static bool TryApplyThemeColorToTable(dynamic shape, int themeColor, bool cycleBrightness, ThemeFillResult result, float? explicitBrightness = null)
        {
            try
            {
                if (shape == null || Convert.ToInt32(shape.HasTable) != msoTrue)
                {
                    return false;
                }

                dynamic table = shape.Table;
                int rowCount = Convert.ToInt32(table.Rows.Count);
                int columnCount = Convert.ToInt32(table.Columns.Count);
                var selectedCells = new HashSet<(int Row, int Column)>();

                // The first pass only records which cells are selected; a cell whose Selected
                // property throws is treated as unselected. COM table indices are 1-based.
                for (int row = 1; row <= rowCount; row++)
                {
                    for (int column = 1; column <= columnCount; column++)
                    {
                        try
                        {
                            if (Convert.ToBoolean(table.Cell(row, column).Selected))
                            {
                                selectedCells.Add((row, column));
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                for (int row = 1; row <= rowCount; row++)
                {
                    for (int column = 1; column <= columnCount; column++)
                    {
                        // With no selected cells the filter is off, so a 3 × 4 table with nothing
                        // selected adds 12 updates.
                        if (selectedCells.Count > 0 && !selectedCells.Contains((row, column)))
                        {
                            continue;
                        }

                        try
                        {
                            dynamic cellShape = table.Cell(row, column).Shape;
                            // Brightness is read from each cell's own fill, so cycling advances
                            // every cell from its own current tone.
                            dynamic brightness = ResolveThemeBrightness(cycleBrightness, ReadThemeBrightness(cellShape), explicitBrightness);
                            cellShape.Fill.Visible = msoTrue;
                            cellShape.Fill.ForeColor.ObjectThemeColor = themeColor;
                            cellShape.Fill.ForeColor.Brightness = brightness;
                            result.UpdatedObjects++;
                            result.FillObjects++;
                        }
                        catch
                        {
                            // A failing cell is counted and the remaining cells continue; the
                            // method still returns true.
                            result.FailedObjects++;
                        }
                    }
                }

                return true;
            }
            catch
            {
                // Reached when the table itself cannot be read, so the caller falls back to its
                // other paths.
                return false;
            }
        }
    }
}
