/*
 * Copies images from the active PowerPoint slide onto the system clipboard in three ways: a
 * rendered PNG of the whole slide, the original bytes of one selected picture, and the original
 * bytes of the slide's background picture. The snapshot path exports the slide through PowerPoint
 * to a temporary file sized by ResolveSlideSnapshotExportSize, then deletes that file. The picture
 * paths use a linked picture's source when one is found. Otherwise they read the saved
 * presentation's Open XML package by slide index and shape id, so the deck must already be saved.
 * Every public method reports failure through the result's Error instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Threading.Channels;
using DrawingImage = System.Drawing.Image;
using DrawingSize = System.Drawing.Size;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Success, Width and Height are set only when the clipboard write completes. The finally block
    /// removes the temporary PNG on every path once a name has been chosen.
    /// </summary>
    public SlideSnapshotResult CopyCurrentSlideSnapshotToClipboard()
    {
        var result = new SlideSnapshotResult();
        string? temporaryPath = null;

        try
        {
            dynamic slide = GetActiveSlide();
            if (slide == null)
            {
                result.Error = "未找到当前页";
                return result;
            }

            var slideSize = GetSlideSize();
            var slideWidth = slideSize.Width;
            var slideHeight = slideSize.Height;
            // The exported bitmap keeps the slide's aspect ratio, with its longer side scaled to
            // SlideSnapshotLongEdgePixels.
            var snapshotSize = ResolveSlideSnapshotExportSize(slideWidth, slideHeight);
            var exportWidth = snapshotSize.Width;
            var exportHeight = snapshotSize.Height;
            var snapshotDirectory = Path.Combine(Path.GetTempPath(), "SyvaRix", "Snapshots");
            Directory.CreateDirectory(snapshotDirectory);
            // The millisecond timestamp keeps snapshots taken in quick succession from sharing a
            // file name.
            temporaryPath = Path.Combine(snapshotDirectory, $"slide-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");

            slide.Export(temporaryPath, "PNG", exportWidth, exportHeight);

            using var exported = DrawingImage.FromFile(temporaryPath);
            // Both images are disposed when the try block ends, before the finally runs, so the
            // file handle from FromFile is released before deletion. The independent Bitmap copy
            // is what reaches the clipboard.
            using var bitmap = new System.Drawing.Bitmap(exported);
            SetImageClipboardWithRetry(bitmap);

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
            if (!string.IsNullOrEmpty(temporaryPath))
            {
                // Delete failures are ignored so cleanup cannot replace the result that was
                // already produced.
                try { File.Delete(temporaryPath); } catch { }
            }
        }
    }
    /// <summary>
    /// Divides SlideSnapshotLongEdgePixels by the longer side and multiplies both sides by that
    /// scale. For example, a 960×540 slide gets a width equal to the constant and a height of
    /// 0.5625 times it, rounded.
    /// </summary>
    internal static (int Width, int Height) ResolveSlideSnapshotExportSize(double slideWidth, double slideHeight)
    {
        if (double.IsNaN(slideWidth) || double.IsInfinity(slideWidth)
            || double.IsNaN(slideHeight) || double.IsInfinity(slideHeight)
            || slideWidth <= 0 || slideHeight <= 0)
        {
            // NaN, infinite or non-positive sizes fall back to a fixed size, which avoids dividing
            // by zero or casting NaN to int.
            return (SlideSnapshotLongEdgePixels, 2160);
        }

        var longEdge = Math.Max(slideWidth, slideHeight);
        var scale = SlideSnapshotLongEdgePixels / longEdge;
        // Math.Max keeps each side at least one pixel when an extreme aspect ratio would round the
        // short side to zero.
        return (
            Math.Max(1, (int)Math.Round(slideWidth * scale)),
            Math.Max(1, (int)Math.Round(slideHeight * scale)));
    }

    public OriginalPictureClipboardResult CopySelectedPictureOriginalToClipboard()
    {
        var result = new OriginalPictureClipboardResult();
        try
        {
            var selectedShapes = GetSelectedShapes();
            result.SelectedObjects = selectedShapes.Count;
            // Zero or several selected shapes are rejected, and SelectedObjects still reports the
            // count.
            if (selectedShapes.Count != 1)
            {
                result.Error = "请先且仅选中一张图片或图片填充的色块";
                return result;
            }

            object? originalShape;
            string? selectionError;
            if (!TryResolveSingleOriginalPictureShape(selectedShapes[0], out originalShape, out selectionError))
            {
                result.Error = selectionError;
                return result;
            }

            byte[] imageBytes;
            string? imageExtension;
            string source;
            // A warning from the linked-source attempt ends the call with that warning, without
            // falling back to the embedded copy.
            if (TryReadLinkedPictureSource(originalShape, out imageBytes, out imageExtension, out var linkedWarning))
            {
                source = "linked";
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(linkedWarning))
                {
                    result.Error = linkedWarning;
                    return result;
                }

                // Embedded bytes come from the file on disk, so the presentation must exist there.
                var presentationPath = TryReadActivePresentationPath();
                if (string.IsNullOrWhiteSpace(presentationPath) || !File.Exists(presentationPath))
                {
                    result.Error = "原图需要从已保存的 PowerPoint 文件读取；请先保存文稿后再试";
                    return result;
                }

                dynamic slide = GetActiveSlide();
                int slideIndex = 0;
                int shapeId = 0;
                // The slide's SlideIndex and the shape's Id together locate the picture inside the
                // package, and both must read as positive integers.
                if (slide == null
                    || !TryReadPositiveInt(() => slide.SlideIndex, out slideIndex)
                    || !TryReadPositiveInt(() => ((dynamic)originalShape!).Id, out shapeId))
                {
                    result.Error = "无法定位当前图片在 PowerPoint 文件中的原图";
                    return result;
                }

                if (!TryReadEmbeddedPictureFromOpenXmlPackage(
                        presentationPath,
                        slideIndex,
                        shapeId,
                        out var picture,
                        out var error))
                {
                    result.Error = string.IsNullOrWhiteSpace(error) ? "无法读取该图片的原图数据" : error;
                    return result;
                }

                imageBytes = picture.Bytes;
                imageExtension = picture.Extension;
                source = "embedded";
            }

            // The stream stays open for as long as the image is in use, since both are disposed
            // together at the end of the method.
            using var stream = new MemoryStream(imageBytes, false);
            using var image = DrawingImage.FromStream(stream, true, true);
            result.Width = image.Width;
            result.Height = image.Height;
            result.Source = source;
            result.Format = string.IsNullOrWhiteSpace(imageExtension) ? "图片" : imageExtension.TrimStart('.').ToUpperInvariant();
            // The raw bytes and extension are passed along with the decoded image.
            SetOriginalImageClipboardWithRetry(image, imageBytes, imageExtension);
            result.Success = true;
            return result;
        }
        catch (ArgumentException)
        {
            // DrawingImage.FromStream throws ArgumentException when the bytes are not an image
            // format GDI+ can decode, so this error is reported as an unsupported format.
            result.Error = "该原图格式无法写入系统图片剪贴板";
            return result;
        }
        catch (Exception ex)
        {
            // Any other exception, including COM failures, is turned into readable text by
            // FriendlyComError.
            result.Error = "复制原图失败：" + FriendlyComError(ex);
            return result;
        }
    }
    public OriginalPictureClipboardResult CopyCurrentSlideBackgroundImageToClipboard()
    {
        // Source is set before any checks run, so even a failed result identifies itself as the
        // background variant.
        var result = new OriginalPictureClipboardResult { Source = "background" };
        try
        {
            var presentationPath = TryReadActivePresentationPath();
            if (string.IsNullOrWhiteSpace(presentationPath) || !File.Exists(presentationPath))
            {
                result.Error = "背景原图需要从已保存的 PowerPoint 文件读取；请先保存文稿后再试";
                return result;
            }

            dynamic slide = GetActiveSlide();
            var slideIndex = 0;
            if (slide == null || !TryReadPositiveInt(() => slide.SlideIndex, out slideIndex))
            {
                result.Error = "无法定位当前幻灯片的背景";
                return result;
            }

            // Only the saved package is consulted here, and this path has no linked-source step.
            if (!TryReadSlideBackgroundPictureFromOpenXmlPackage(
                    presentationPath,
                    slideIndex,
                    out var picture,
                    out var error))
            {
                result.Error = string.IsNullOrWhiteSpace(error) ? "当前幻灯片没有可读取的图片背景" : error;
                return result;
            }

            using var stream = new MemoryStream(picture.Bytes, false);
            using var image = DrawingImage.FromStream(stream, true, true);
            result.Width = image.Width;
            result.Height = image.Height;
            // The format label is the extension without its leading dot, in upper case, with a
            // generic label when the extension is blank.
            result.Format = string.IsNullOrWhiteSpace(picture.Extension) ? "图片" : picture.Extension.TrimStart('.').ToUpperInvariant();
            SetOriginalImageClipboardWithRetry(image, picture.Bytes, picture.Extension);
            result.Success = true;
            return result;
        }
        catch (ArgumentException)
        {
            result.Error = "该背景原图格式无法写入系统图片剪贴板";
            return result;
        }
        catch (Exception ex)
        {
            result.Error = "复制背景原图失败：" + FriendlyComError(ex);
            return result;
        }
    }
}
