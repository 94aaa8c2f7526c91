/*
 * Applies font replacement to the text of each table cell through COM, treating cell text as body
 * text. Each cell with text counts toward the object scope. A cell that throws counts as a failed
 * object and the loop goes on, while a failure reaching the table, rows or columns propagates
 * after cleanup.
 */
using System;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ProcessTableFonts(object shape, FontObjectScope scope, PresentationFontReplaceRequest request,
        System.Collections.Generic.ISet<string> protectedFonts, PresentationFontReplaceResult result)
    {
        // These start as null so the finally block can release whatever was obtained before a
        // failure.
        dynamic table = null!;
        dynamic rows = null!;
        dynamic columns = null!;
        try
        {
            table = ((dynamic)shape).Table;
            rows = table.Rows;
            columns = table.Columns;
            var rowCount = Convert.ToInt32(rows.Count);
            var colCount = Convert.ToInt32(columns.Count);
            // Office COM indices are 1-based, so a 3x2 table visits Cell(1,1) through Cell(3,2).
            for (var r = 1; r <= rowCount; r++)
            {
                for (var c = 1; c <= colCount; c++)
                {
                    dynamic cell = null!;
                    dynamic cellShape = null!;
                    dynamic cellRange = null!;
                    try
                    {
                        cell = table.Cell(r, c);
                        cellShape = cell.Shape;
                        cellRange = GetShapeTextRange(cellShape);
                        // The continue still runs the finally block, so the cell and its shape are
                        // released.
                        if (cellRange == null) continue;
                        IncrementObjectScope(scope, result);
                        ApplyPresentationFontsToRange(cellRange, PresentationTextRole.Body, request, protectedFonts, result);
                    }
                    catch { result.FailedObjects++; }
                    finally
                    {
                        ReleaseComReference(cellRange);
                        ReleaseComReference(cellShape);
                        ReleaseComReference(cell);
                    }
                }
            }
        }
        finally
        {
            ReleaseComReference(columns);
            ReleaseComReference(rows);
            ReleaseComReference(table);
        }
    }
}
