/*
 * Exports the current PowerPoint selection to PNG files in a given folder and reports the outcome
 * in a PptImageExportResult. Both methods read the selection, record how many objects were
 * selected, and try to record their combined bounds before exporting. One method exports every
 * selected shape and keeps going past individual failures. The other accepts only a single
 * loadable picture. Exceptions are caught and their message is stored in Error, so callers always
 * get a result back instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public PptImageExportResult ExportSelectedShapesAsImages(string directory)
    {
        var result = new PptImageExportResult();
        try
        {
            var shapes = GetSelectedShapes();
            result.SelectedObjects = shapes.Count;
            // With nothing selected, the result is returned with all counts at zero and no error.
            if (shapes.Count == 0)
            {
                return result;
            }

            if (TryGetShapeBoundsUnion(shapes, out var left, out var top, out var width, out var height))
            {
                result.HasSourceBounds = true;
                result.SourceLeft = left;
                result.SourceTop = top;
                result.SourceWidth = width;
                result.SourceHeight = height;
            }

            // The folder must exist before any PNG is written, so it is created first.
            Directory.CreateDirectory(directory);

            var files = new List<string>();
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            // A failed shape is counted and the loop goes on. For example, with three shapes where
            // the second fails, Files holds two paths, ExportedObjects is 2 and FailedObjects is
            // 1.
            for (var index = 0; index < shapes.Count; index++)
            {
                // The millisecond timestamp keeps batches apart, and index + 1 numbers files from
                // 1 within a batch.
                var path = Path.Combine(directory, $"dreamina-ppt-selection-{stamp}-{index + 1}.png");
                if (TryExportShapeAsPng(shapes[index], path))
                {
                    files.Add(path);
                    result.ExportedObjects++;
                }
                else
                {
                    result.FailedObjects++;
                }
            }

            result.Files = files;
            return result;
        }
        catch (Exception exception)
        {
            // Counts already set before the exception stay in the returned result.
            result.Error = exception.Message;
            return result;
        }
    }

    public PptImageExportResult ExportSelectedPictureAsImage(string directory)
    {
        var result = new PptImageExportResult();
        try
        {
            var shapes = GetSelectedShapes();
            result.SelectedObjects = shapes.Count;
            // With zero or several shapes selected, the result comes back with no error, so
            // callers must check SelectedObjects.
            if (shapes.Count != 1)
            {
                return result;
            }

            var shape = shapes[0];
            if (!IsLoadablePictureShape(shape))
            {
                result.Error = "所选对象不是可加载的图片";
                return result;
            }

            // With a single shape, the union is just that picture's own bounds.
            if (TryGetShapeBoundsUnion(shapes, out var left, out var top, out var width, out var height))
            {
                result.HasSourceBounds = true;
                result.SourceLeft = left;
                result.SourceTop = top;
                result.SourceWidth = width;
                result.SourceHeight = height;
            }

            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"image-effects-ppt-selection-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            if (TryExportShapeAsPng(shape, path, out string error))
            {
                result.ExportedObjects = 1;
                result.Files = new[] { path };
                return result;
            }

            result.FailedObjects = 1;
            // A fixed message is used when the export gives no error text.
            result.Error = string.IsNullOrWhiteSpace(error) ? "PowerPoint 未能导出所选图片" : error;
            return result;
        }
        catch (Exception exception)
        {
            result.Error = exception.Message;
            return result;
        }
    }
}
