/*
 * Scans every cell of a table shape for gradient fills, first the cell fill and then its text
 * fill, until maximum definitions are collected. Cells are visited row by row, each in its own
 * try. Every COM object taken is released in finally, in reverse order of acquisition.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    #region PowerPoint 渐变效果/模板抓取代码

    /// <summary>
    /// Returns at once when the list is already full or the shape has no table.
    /// </summary>
    private static void CollectUsedGradientsFromTable(
        dynamic shape,
        List<GradientFillDefinition> gradients,
        HashSet<string> signatures,
        int maximum)
    {
        if (gradients.Count >= maximum)
        {
            return;
        }

        dynamic? table = null;
        dynamic? tableRows = null;
        dynamic? tableColumns = null;

        try
        {
            if (Convert.ToInt32(shape.HasTable) == 0)
            {
                return;
            }

            table = shape.Table;
            tableRows = table.Rows;
            tableColumns = table.Columns;
            int rows = Convert.ToInt32(tableRows.Count);
            int columns = Convert.ToInt32(tableColumns.Count);

            // Both loop conditions recheck the cap, so a full list ends the scan mid-row.
            for (int row = 1; row <= rows && gradients.Count < maximum; row++)
            {
                for (int column = 1; column <= columns && gradients.Count < maximum; column++)
                {
                    dynamic? cell = null;
                    dynamic? cellShape = null;

                    try
                    {
                        // Table cells are addressed 1-based by row and column.
                        cell = table.Cell(row, column);
                        cellShape = cell.Shape;
                        CollectGradient(cellShape.Fill, gradients, signatures, maximum);

                        try
                        {
                            CollectGradient(cellShape.TextFrame2.TextRange.Font.Fill, gradients, signatures, maximum);
                        }
                        catch
                        {
                            // 文字填充读取失败时保留单元格填充的结果。
                        }
                    }
                    catch
                    {
                        // 单个单元格读取失败不影响同一表格的其它单元格。
                    }
                    finally
                    {
                        ReleaseComReference(cellShape);
                        ReleaseComReference(cell);
                    }
                }
            }
        }
        catch
        {
            // 表格对象也可能来自无法访问的旧引用。
        }
        finally
        {
            ReleaseComReference(tableColumns);
            ReleaseComReference(tableRows);
            ReleaseComReference(table);
        }
    }
    #endregion
}
