/*
 * Gathers images from the active slide for export. One path collects every picture and
 * picture-filled shape on the current slide, records the union of their bounds and writes each one
 * to a timestamped PNG. The other path asks ScanOcrTargets for the selected pictures, exports each
 * through ExportOcrTarget and merges the per-target sources, counts and errors. Both return a
 * result object instead of throwing and put the raw exception message into Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public PptImageExportResult ExportCurrentSlidePicturesAsImages(string directory)
    {
        // Office's fill-type value for a picture fill, used to catch shapes that show a picture
        // through their fill.
        const int msoFillPicture = 6;
        var result = new PptImageExportResult();
        try
        {
            dynamic slide = GetActiveSlide();
            if (slide == null)
            {
                result.Error = "未找到当前页";
                return result;
            }

            var selected = new List<dynamic>();
            dynamic shapes = slide.Shapes;
            int count = Convert.ToInt32(shapes.Count);
            // COM shape collections are 1-based, so the loop runs from 1 to Count.
            for (var index = 1; index <= count; index++)
            {
                dynamic shape = shapes.Item(index);
                var isPicture = false;
                try
                {
                    // Linked and embedded pictures both qualify. If reading Type throws, isPicture
                    // stays false and the fill check below decides.
                    isPicture = Convert.ToInt32(shape.Type) is int shapeType && (shapeType == msoLinkedPicture || shapeType == msoPicture);
                }
                catch
                {
                }

                if (!isPicture)
                {
                    try
                    {
                        // A shape whose fill is a picture also counts, even though its Type is not
                        // a picture type.
                        isPicture = Convert.ToInt32(shape.Fill.Type) == msoFillPicture;
                    }
                    catch
                    {
                    }
                }

                if (isPicture)
                {
                    selected.Add(shape);
                }
            }

            result.SelectedObjects = selected.Count;
            if (selected.Count == 0)
            {
                return result;
            }

            // HasSourceBounds tells callers whether the Source values are set; they stay at their
            // defaults when the union cannot be computed.
            if (TryGetShapeBoundsUnion(selected, out var left, out var top, out var width, out var height))
            {
                result.HasSourceBounds = true;
                result.SourceLeft = left;
                result.SourceTop = top;
                result.SourceWidth = width;
                result.SourceHeight = height;
            }

            Directory.CreateDirectory(directory);
            var files = new List<string>();
            var batchPrefix = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            for (var index = 0; index < selected.Count; index++)
            {
                var filePath = Path.Combine(directory, $"dreamina-ppt-page-{batchPrefix}-{index + 1}.png");
                // A failed export only raises FailedObjects, with no message. Files lists
                // successes only, so the index suffixes in it can have gaps.
                if (TryExportShapeAsPng(selected[index], filePath))
                {
                    files.Add(filePath);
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
            result.Error = exception.Message;
            return result;
        }
    }

    public PptOcrExportResult ExportSelectedShapesForOcr(string directory)
    {
        var ocrResult = new PptOcrExportResult();
        try
        {
            var imageSources = new List<PptOcrImageSource>();
            var errors = new List<string>();
            // A scan error ends the call before any file is written.
            var scan = ScanOcrTargets(OcrScope.SelectedPictures);
            if (!string.IsNullOrEmpty(scan.Error))
            {
                ocrResult.Error = scan.Error;
                return ocrResult;
            }

            ocrResult.SelectedObjects = scan.Targets.Count;
            for (var index = 0; index < scan.Targets.Count; index++)
            {
                // Each target's counts, sources and errors are added to the totals; a target may
                // contribute no sources.
                var singleResult = ExportOcrTarget(scan.Targets[index], directory);
                if (singleResult.Sources.Count > 0)
                {
                    imageSources.AddRange(singleResult.Sources);
                }

                ocrResult.ExportedObjects += singleResult.ExportedObjects;
                ocrResult.FailedObjects += singleResult.FailedObjects;
                errors.AddRange(singleResult.Errors);
            }

            ocrResult.Sources = imageSources;
            ocrResult.Errors = errors;
            // Error is null when nothing failed; otherwise it holds the first three messages, and
            // the full list stays in Errors.
            ocrResult.Error = errors.Count == 0 ? null : string.Join("；", errors.Take(3));
            return ocrResult;
        }
        catch (Exception exception)
        {
            ocrResult.Error = exception.Message;
            return ocrResult;
        }
    }
}
