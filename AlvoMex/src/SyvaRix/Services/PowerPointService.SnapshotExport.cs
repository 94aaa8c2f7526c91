/*
 * Copies the active slide to the clipboard as an image, and exports each selected shape as its own
 * PNG file. Both methods report through a result object and catch exceptions into its Error text
 * instead of throwing, so callers check Success or the counts.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        /// <summary>
        /// Renders the active slide to a temporary PNG at the slide size rounded to whole units,
        /// loads it, copies it to the clipboard, then deletes the file.
        /// </summary>
        public SlideSnapshotResult CopyCurrentSlideSnapshotToClipboard()
        {
            var result = new SlideSnapshotResult();
            string filePath = null;

            try
            {
                dynamic slide = GetActiveSlide();
                if (slide == null)
                {
                    result.Error = "未找到当前页";
                    return result;
                }

                var (slideWidth, slideHeight) = GetSlideSize();
                // Math.Max keeps each dimension at least 1, so a width of 0.3 rounds to 0 and
                // still exports as 1.
                var exportWidth = Math.Max(1, (int)Math.Round(slideWidth));
                var exportHeight = Math.Max(1, (int)Math.Round(slideHeight));

                var snapshotDir = Path.Combine(Path.GetTempPath(), "SyvaRix", "Snapshots");
                Directory.CreateDirectory(snapshotDir);
                // The millisecond timestamp gives each snapshot its own name unless two start in
                // the same millisecond.
                filePath = Path.Combine(snapshotDir, string.Format("slide-{0:yyyyMMdd-HHmmss-fff}.png", DateTime.Now));

                slide.Export(filePath, "PNG", exportWidth, exportHeight);

                // Image.FromFile keeps the file locked until disposed, so both using blocks end
                // before the finally block deletes it; the clipboard gets the in-memory Bitmap
                // copy.
                using (var image = Image.FromFile(filePath))
                using (var bitmap = new Bitmap(image))
                {
                    SetClipboardImageWithRetry(bitmap);
                }

                result.Success = true;
                result.Width = exportWidth;
                result.Height = exportHeight;
                return result;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                return result;
            }
            finally
            {
                // Runs on success and failure alike, and a failed delete is ignored so it cannot
                // replace the result.
                if (!string.IsNullOrEmpty(filePath))
                {
                    try { File.Delete(filePath); } catch { }
                }
            }
        }

        /// <summary>
        /// Writes each selected shape to its own PNG in directory, counting successes and failures;
        /// names share one timestamp plus a 1-based index, such as ...-1.png and ...-2.png.
        /// </summary>
        public PptImageExportResult ExportSelectedShapesAsImages(string directory)
        {
            var result = new PptImageExportResult();
            try
            {
                var shapes = GetSelectedShapes();
                result.SelectedObjects = shapes.Count;
                if (shapes.Count == 0)
                {
                    // With nothing selected the result returns with zero counts and the directory
                    // is not created.
                    return result;
                }

                double sourceLeft;
                double sourceTop;
                double sourceWidth;
                double sourceHeight;
                if (TryGetShapeBoundsUnion(shapes, out sourceLeft, out sourceTop, out sourceWidth, out sourceHeight))
                {
                    result.HasSourceBounds = true;
                    result.SourceLeft = sourceLeft;
                    result.SourceTop = sourceTop;
                    result.SourceWidth = sourceWidth;
                    result.SourceHeight = sourceHeight;
                }

                Directory.CreateDirectory(directory);
                var files = new List<string>();
                var baseName = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                for (var i = 0; i < shapes.Count; i++)
                {
                    var filePath = Path.Combine(directory, string.Format("dreamina-ppt-selection-{0}-{1}.png", baseName, i + 1));
                    if (TryExportShapeAsPng(shapes[i], filePath))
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
            catch (Exception ex)
            {
                result.Error = ex.Message;
                return result;
            }
        }
    }
}
