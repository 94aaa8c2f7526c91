/*
 * Exports a single shape as a PNG by rendering its whole slide at twice the slide size and cutting
 * out the shape's rectangle. A temporary slide image sits beside the target path and is removed
 * afterwards. The remaining helpers wrap late-bound COM calls and file checks in try/catch, so
 * callers get empty strings, false or null instead of exceptions.
 */
using System;
using System.Drawing;
using System.IO;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Returns true only when the cropped PNG exists and is non-empty at path; on each false
    /// return, error holds a message.
    /// </summary>
    private bool TryExportShapeViaSlideCrop(object shape, object owningSlide, string path, out string error)
    {
        error = string.Empty;
        var slidePngPath = path + ".slide.png";
        // Removes any leftover render first, so a stale file cannot pass the usability check
        // below.
        TryDeleteFile(slidePngPath);

        try
        {
            // A null owningSlide falls back to the active slide.
            dynamic slide = owningSlide ?? GetActiveSlide();
            if (slide == null)
            {
                error = "未找到对象所在幻灯片";
                return false;
            }

            if (!TryGetShapeBounds(shape, out var left, out var top, out var width, out var height))
            {
                error = "无法读取对象裁剪范围";
                return false;
            }

            var (slideWidth, slideHeight) = GetSlideSize();
            if (slideWidth <= 0 || slideHeight <= 0)
            {
                error = "无法读取幻灯片尺寸";
                return false;
            }

            // 越界/跨页时保留幻灯片画面；优先 PowerPoint 原生导出，避免抓全屏外框或缩略图。
            var exportWidth = Math.Max(1, (int)Math.Ceiling(slideWidth * 2));
            var exportHeight = Math.Max(1, (int)Math.Ceiling(slideHeight * 2));
            slide.Export(slidePngPath, "PNG", exportWidth, exportHeight);
            if (!IsUsableImageFile(slidePngPath))
            {
                error = "幻灯片兜底导出失败";
                return false;
            }

            using var image = new Bitmap(slidePngPath);
            // Shape coordinates scale by image pixels per slide unit; e.g. slide width 960
            // rendered at 1920, left 100 and width 200 give cropLeft 200 and cropRight 600. Floor
            // on the start and Ceiling on the end keep partly covered pixels. Each start is kept
            // inside the image and each end at least one pixel past its start, so a shape lying
            // off the slide still yields a crop of at least 1×1 pixel.
            var cropLeft = Clamp((int)Math.Floor(left / slideWidth * image.Width), 0, image.Width - 1);
            var cropTop = Clamp((int)Math.Floor(top / slideHeight * image.Height), 0, image.Height - 1);
            var cropRight = Clamp((int)Math.Ceiling((left + width) / slideWidth * image.Width), cropLeft + 1, image.Width);
            var cropBottom = Clamp((int)Math.Ceiling((top + height) / slideHeight * image.Height), cropTop + 1, image.Height);
            using var cropped = image.Clone(new Rectangle(cropLeft, cropTop, cropRight - cropLeft, cropBottom - cropTop), image.PixelFormat);
            cropped.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            // Success is judged only by the saved file existing with non-zero length.
            return IsUsableImageFile(path);
        }
        catch (Exception ex)
        {
            error = "幻灯片局部导出失败：" + FriendlyComError(ex);
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns, so the temporary slide render never
            // remains.
            TryDeleteFile(slidePngPath);
        }
    }

    /// <summary>
    /// Builds a display label from the shape's name, or from the fallback index when the name is
    /// blank, and appends the type only when it could be read.
    /// </summary>
    private static string DescribeShapeForExport(object shape, int fallbackIndex)
    {
        var name = TryGetShapeName(shape);
        string type = "";
        try { dynamic s = shape; type = Convert.ToString(s.Type) ?? ""; } catch { }
        if (string.IsNullOrWhiteSpace(name)) name = "对象 " + fallbackIndex;
        return string.IsNullOrWhiteSpace(type) ? name : $"{name}（类型 {type}）";
    }

    private static string FriendlyComError(Exception ex)
    {
        // A blank message falls back to the exception's type name, so the result is never empty.
        var message = (ex.Message ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(message)) return message;
        return ex.GetType().Name;
    }

    /// <summary>
    /// Deletion failures are swallowed.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static bool IsUsableImageFile(string path)
    {
        try
        {
            // Checks only that the file is non-empty, not that it decodes as an image.
            return File.Exists(path) && new FileInfo(path).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryReadImagePixelSize(string path, out int width, out int height)
    {
        width = 0;
        height = 0;
        try
        {
            using var image = Image.FromFile(path);
            width = image.Width;
            height = image.Height;
            return width > 0 && height > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fits the image inside 72% of the slide while keeping its aspect ratio, then centres it. For
    /// example, a 960×540 slide and a 1000×500 image give scale 0.6912, size 691.2×345.6 and
    /// position 134.4, 97.2. If the image cannot be read, the full 72% box is used.
    /// </summary>
    private (double Left, double Top, double Width, double Height) GetCenteredPictureBounds(string imagePath)
    {
        var (slideWidth, slideHeight) = GetSlideSize();
        var maxWidth = slideWidth * 0.72;
        var maxHeight = slideHeight * 0.72;
        var width = maxWidth;
        var height = maxHeight;
        try
        {
            using var image = Image.FromFile(imagePath);
            if (image.Width > 0 && image.Height > 0)
            {
                var scale = Math.Min(maxWidth / image.Width, maxHeight / image.Height);
                width = Math.Max(1, image.Width * scale);
                height = Math.Max(1, image.Height * scale);
            }
        }
        catch
        {
        }

        return ((slideWidth - width) / 2.0, (slideHeight - height) / 2.0, width, height);
    }

    private static string TryGetShapeName(object shape)
    {
        try
        {
            dynamic s = shape;
            return Convert.ToString(s.Name) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns false when shape is null or Delete throws.
    /// </summary>
    private static bool TryDeleteShape(object shape)
    {
        if (shape == null) return false;
        try
        {
            dynamic s = shape;
            s.Delete();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Null means the position could not be read or converted.
    /// </summary>
    private static int? TryGetZOrderPosition(object shape)
    {
        try
        {
            dynamic s = shape;
            return Convert.ToInt32(s.ZOrderPosition);
        }
        catch
        {
            return null;
        }
    }
}
