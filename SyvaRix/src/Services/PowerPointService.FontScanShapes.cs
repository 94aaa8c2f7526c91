/*
 * Walks a PowerPoint shapes collection and sends each shape to the matching font scanner. Groups
 * recurse into their GroupItems, tables are scanned cell by cell, SmartArt and charts go to their
 * own scanners, and anything else is treated as a text shape. The first matching kind wins and the
 * loop continues, so each shape is scanned by one path only. Failures are contained per shape and
 * per table cell, and each COM object obtained here is released in a finally.
 */
using System;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ScanShapesForFonts(dynamic shapes, FontUsageCollector fonts)
    {
        // The count is read outside any guard, so a collection whose Count throws propagates to
        // the caller; only the work on each shape is protected.
        int shapeCount = (int)shapes.Count;
        for (int shapeIndex = 1; shapeIndex <= shapeCount; shapeIndex++)
        {
            dynamic? shape = null;
            try
            {
                // The indexer is 1-based, matching the loop bounds.
                shape = shapes[shapeIndex];
                if ((int)shape.Type == msoGroup)
                {
                    dynamic? groupItems = null;
                    try
                    {
                        groupItems = shape.GroupItems;
                        // Recursion handles groups nested to any depth; groupItems is released
                        // once the nested scan returns.
                        ScanShapesForFonts(groupItems, fonts);
                    }
                    finally
                    {
                        ReleaseComReference(groupItems);
                    }
                    // The continue still runs the outer finally, so the group shape itself is
                    // released.
                    continue;
                }

                if (Convert.ToInt32(shape.HasTable) != 0)
                {
                    dynamic? table = null;
                    dynamic? rows = null;
                    dynamic? columns = null;
                    // This try has no catch: an error reading the table, its rows or its columns
                    // falls to the per-shape catch, while errors in single cells are swallowed
                    // further in.
                    try
                    {
                        table = shape.Table;
                        rows = table.Rows;
                        columns = table.Columns;
                        int rowCount = (int)rows.Count;
                        int columnCount = (int)columns.Count;
                        // Every row and column pair is visited; a pair whose Cell call throws is
                        // skipped by the cell-level catch.
                        for (int rowIndex = 1; rowIndex <= rowCount; rowIndex++)
                        {
                            for (int columnIndex = 1; columnIndex <= columnCount; columnIndex++)
                            {
                                dynamic? cell = null;
                                dynamic? cellShape = null;
                                try
                                {
                                    cell = table.Cell(rowIndex, columnIndex);
                                    cellShape = cell.Shape;
                                    ScanTextShapeForFonts(cellShape, fonts);
                                }
                                catch
                                {
                                    // Table scanning should never block the rest of the editor.
                                }
                                finally
                                {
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
                    continue;
                }

                // Tables are tested before SmartArt and charts, and groups before all of them, so
                // the order of these checks decides which scanner a shape gets.
                if (Convert.ToInt32(shape.HasSmartArt) != 0)
                {
                    ScanSmartArtForFonts(shape, fonts);
                    continue;
                }

                if (Convert.ToInt32(shape.HasChart) != 0)
                {
                    ScanChartForFonts(shape, fonts);
                    continue;
                }

                // Shapes that are not a group, table, SmartArt or chart all fall through to the
                // plain text scan.
                ScanTextShapeForFonts(shape, fonts);
            }
            catch
            {
                // One unsupported or volatile shape must not stop the rest of the editor from opening.
            }
            finally
            {
                ReleaseComReference(shape);
            }
        }
    }
}
