/*
 * Exports one PowerPoint shape picked for OCR to a timestamped PNG and returns a result holding
 * the image path plus the shape's geometry. The method resolves the target to a live slide and
 * shape, reads its bounds and rotation, and exports a temporary unrotated duplicate when the shape
 * is rotated. It then checks that the PNG decodes and fills a PptOcrImageSource. Each failure path
 * sets FailedObjects and Error and returns early; finally removes the duplicate and deletes the
 * PNG unless success set keepFile.
 */
using System;
using System.IO;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public PptOcrExportResult ExportOcrTarget(PptOcrTarget target, string directory)
        {
            // SelectedObjects is 1 from the start, so the target counts as attempted even when a
            // later step fails.
            PptOcrExportResult result = new PptOcrExportResult { SelectedObjects = 1 };
            // duplicate and filePath live outside the try so the finally block can clean them up.
            dynamic duplicate = null;
            string filePath = null;
            bool keepFile = false;

            try
            {
                string resolveError;
                dynamic slide;
                dynamic resolvedShape;
                if (!TryResolveOcrTarget(target, out slide, out resolvedShape, out resolveError))
                {
                    result.FailedObjects = 1;
                    result.Error = resolveError;
                    result.Errors = new[] { resolveError };
                    return result;
                }

                // Resolution can succeed yet leave slide or shape null; the fixed message is used
                // only when no resolve error text was given.
                if (slide == null || resolvedShape == null)
                {
                    result.FailedObjects = 1;
                    result.Error = string.IsNullOrWhiteSpace(resolveError) ? "无法解析原图片" : resolveError;
                    result.Errors = new[] { result.Error };
                    return result;
                }

                dynamic owningSlide = slide;
                dynamic shape = resolvedShape;
                double left;
                double top;
                double width;
                double height;
                if (!TryGetShapeBounds(shape, out left, out top, out width, out height))
                {
                    result.FailedObjects = 1;
                    result.Error = "无法读取对象边界";
                    result.Errors = new[] { result.Error };
                    return result;
                }

                double rotation = TryReadDouble(() => Convert.ToDouble(shape.Rotation));
                // Angles within 0.01 degrees count as unrotated, e.g. 0.005 exports the shape
                // itself while 15 takes the duplicate path.
                bool exportNormalizedRotation = Math.Abs(rotation) <= 0.01;
                dynamic exportShape = shape;

                if (!exportNormalizedRotation)
                {
                    try
                    {
                        // Duplicate returns a range whose first item is the copy; only the copy
                        // has its rotation cleared, so the original shape is left as it was.
                        dynamic duplicateRange = shape.Duplicate();
                        duplicate = duplicateRange.Item(1);
                        double centerX = left + width / 2d;
                        double centerY = top + height / 2d;
                        duplicate.Rotation = 0d;
                        duplicate.Left = centerX - width / 2d;
                        duplicate.Top = centerY - height / 2d;
                        exportShape = duplicate;
                        exportNormalizedRotation = true;
                    }
                    catch
                    {
                        // If duplicating fails, export falls back to the rotated original and
                        // exportNormalizedRotation stays false.
                        duplicate = null;
                        exportShape = shape;
                    }
                }

                Directory.CreateDirectory(directory);
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                // The millisecond stamp beside the slide and shape ids keeps repeated exports of
                // one shape apart, e.g. slide 256, shape 12 gives ocr-256-12-<stamp>.png.
                filePath = Path.Combine(directory, string.Format("ocr-{0}-{1}-{2}.png", target.SlideId, target.ShapeId, stamp));
                string exportError;
                if (!TryExportShapeAsPng(exportShape, filePath, out exportError, allowSlideCropFallback: true, owningSlide: owningSlide))
                {
                    result.FailedObjects = 1;
                    result.Error = exportError;
                    result.Errors = new[] { exportError };
                    return result;
                }

                int pixelWidth;
                int pixelHeight;
                if (!TryReadImagePixelSize(filePath, out pixelWidth, out pixelHeight))
                {
                    // An unreadable PNG is removed here; finally would also remove it because
                    // keepFile is still false.
                    TryDeleteFile(filePath);
                    result.FailedObjects = 1;
                    result.Error = "导出图片无法读取";
                    result.Errors = new[] { result.Error };
                    return result;
                }

                // Geometry and Rotation come from the original shape, so consumers get the real
                // angle while ExportNormalizedRotation says whether the pixels were taken
                // unrotated.
                PptOcrImageSource source = new PptOcrImageSource
                {
                    FilePath = filePath,
                    PresentationFullName = target.PresentationFullName,
                    PresentationName = target.PresentationName,
                    SlideId = target.SlideId,
                    SlideIndex = target.SlideIndex,
                    ShapeId = target.ShapeId,
                    ShapeName = target.ShapeName,
                    SourceKey = target.SourceKey,
                    Left = left,
                    Top = top,
                    Width = width,
                    Height = height,
                    Rotation = rotation,
                    ExportNormalizedRotation = exportNormalizedRotation,
                    ZOrderPosition = TryReadInt(() => Convert.ToInt32(shape.ZOrderPosition)),
                    PixelWidth = pixelWidth,
                    PixelHeight = pixelHeight
                };

                ReadOcrCropState(shape, source);
                result.ExportedObjects = 1;
                result.Sources = new[] { source };
                // Set only after every step succeeds, so any earlier return or exception leaves
                // the file to be deleted.
                keepFile = true;
                return result;
            }
            catch (Exception ex)
            {
                result.FailedObjects = 1;
                result.Error = FriendlyComError(ex);
                result.Errors = new[] { result.Error };
                return result;
            }
            finally
            {
                // Duplicate removal is guarded so a COM failure here cannot replace the returned
                // result or skip file deletion.
                try
                {
                    if (duplicate != null)
                    {
                        duplicate.Delete();
                    }
                }
                catch
                {
                }

                if (!keepFile && !string.IsNullOrWhiteSpace(filePath))
                {
                    TryDeleteFile(filePath);
                }
            }
        }
    }
}
