/*
 * Gathers the colors used in a PowerPoint table shape by visiting every cell and handing its fill,
 * line and font color, with the shared counts map and order counter, to the color collectors.
 * Failures for one color, one cell or the whole table are swallowed.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void CollectUsedColorsFromTable(
        dynamic shape,
        Dictionary<int, (int Count, int MostRecentOrder)> counts,
        ref int order)
    {
        try
        {
            if (Convert.ToInt32(shape.HasTable) == 0)
            {
                return;
            }

            dynamic table = shape.Table;
            int rows = Convert.ToInt32(table.Rows.Count);
            int cols = Convert.ToInt32(table.Columns.Count);

            // Table rows and columns are 1-based, so a 2x3 table visits cells (1,1) through (2,3).
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    dynamic? cell = null;
                    dynamic? cellShape = null;
                    try
                    {
                        cell = table.Cell(r, c);
                        cellShape = cell.Shape;

                        // Each color is tried on its own, so a cell without a line or text still
                        // gives its other colors.
                        try { TryCollectColor(cellShape.Fill, counts, ref order); } catch { }
                        try { TryCollectColor(cellShape.Line, counts, ref order); } catch { }
                        try { TryCollectRgb(cellShape.TextFrame.TextRange.Font.Color.RGB, counts, ref order); } catch { }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Runs even when reading fails, and the references may still be null if
                        // Cell threw.
                        ReleaseComReference(cellShape);
                        ReleaseComReference(cell);
                    }
                }
            }
        }
        catch
        {
        }
    }
}
