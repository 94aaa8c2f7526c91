/*
 * Exports one shape to a PNG file. It tries several methods in turn and stops at the first that
 * produces a usable image: a plain Shape.Export, an Export at twice the shape's point size in
 * pixels, and a clipboard copy saved as PNG. A crop of the owning slide's export is tried last,
 * but only when the caller allows it. The target file is deleted before each attempt, so a file
 * left by an earlier attempt is never taken as success. Failure messages from each step are
 * collected into one error string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Reads position and size in points. Returns false if any read throws, or if the shape is 0.01
    /// points or less in width or height, so an export is never sized from a degenerate shape.
    /// </summary>
    private static bool TryGetShapeBounds(dynamic shape, out double left, out double top, out double width, out double height)
    {
        left = top = width = height = 0;
        try
        {
            left = Convert.ToDouble(shape.Left);
            top = Convert.ToDouble(shape.Top);
            width = Convert.ToDouble(shape.Width);
            height = Convert.ToDouble(shape.Height);
            return width > 0.01 && height > 0.01;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Overload for callers that only need to know whether the export worked; the error text is
    /// discarded.
    /// </summary>
    private bool TryExportShapeAsPng(dynamic shape, string path)
        => TryExportShapeAsPng(shape, path, out string _);

    private bool TryExportShapeAsPng(
        dynamic shape,
        string path,
        out string error,
        bool allowSlideCropFallback = false,
        dynamic owningSlide = null)
    {
        var errors = new List<string>();
        TryDeleteFile(path);

        // 首选：官方 Shape.Export PNG，只包含当前对象本身。
        try
        {
            shape.Export(path, "PNG");
            if (IsUsableImageFile(path))
            {
                error = string.Empty;
                return true;
            }
            errors.Add("对象导出未生成有效图片");
        }
        catch (Exception ex)
        {
            errors.Add("对象导出失败：" + FriendlyComError(ex));
        }

        TryDeleteFile(path);

        // 二次：按对象尺寸的两倍像素指定宽高导出。
        try
        {
            if (TryGetShapeBounds(shape, out double _, out double _, out double widthPoint, out double heightPoint))
            {
                // Uses two pixels per point: a 120 x 45 point shape becomes 240 x 90 pixels.
                // Math.Max keeps each side at least 1 pixel.
                int widthPixel = Math.Max(1, (int)Math.Round(widthPoint * 2.0));
                int heightPixel = Math.Max(1, (int)Math.Round(heightPoint * 2.0));
                shape.Export(path, "PNG", widthPixel, heightPixel);
                if (IsUsableImageFile(path))
                {
                    error = string.Empty;
                    return true;
                }
                errors.Add("指定尺寸导出未生成有效图片");
            }
            else
            {
                errors.Add("无法读取导出尺寸");
            }
        }
        catch (Exception ex)
        {
            errors.Add("指定尺寸导出失败：" + FriendlyComError(ex));
        }

        TryDeleteFile(path);

        // 三次：Shape.Copy -> 读取剪贴板图片 -> 按 PNG 保存。
        if (TryExportShapeFromClipboard(shape, path, out string clipboardError))
        {
            error = string.Empty;
            return true;
        }
        if (!string.IsNullOrWhiteSpace(clipboardError))
            errors.Add(clipboardError);

        // 终极兜底：只在批量导出时启用。导出整页 PNG，再裁切到对象边界。
        TryDeleteFile(path);
        string slideCropError = string.Empty;
        if (allowSlideCropFallback && TryExportShapeViaSlideCrop(shape, owningSlide, path, out slideCropError))
        {
            error = string.Empty;
            return true;
        }
        if (allowSlideCropFallback && !string.IsNullOrWhiteSpace(slideCropError))
            errors.Add(slideCropError);

        // Blank messages are dropped, repeats are removed, and at most three are kept, joined with
        // a full-width semicolon. If none are left, a generic message is used instead.
        error = string.Join("；", errors.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct().Take(3));
        if (string.IsNullOrWhiteSpace(error)) error = "PowerPoint 未能导出该对象";
        return false;
    }

    private static bool TryExportShapeFromClipboard(dynamic shape, string path, out string error)
    {
        error = string.Empty;
        try
        {
            shape.Copy();
            // The clipboard may not hold the image right after Copy, or another process may be
            // holding it. It is therefore polled six times with 55 ms pauses, about 330 ms at
            // most.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    if (Clipboard.ContainsImage())
                    {
                        using var image = Clipboard.GetImage();
                        if (image != null)
                        {
                            using var bitmap = new Bitmap(image);
                            bitmap.Save(path, ImageFormat.Png);
                            // A save that produces an unusable file does not end the loop; the
                            // next attempt overwrites it.
                            if (IsUsableImageFile(path))
                                return true;
                        }
                    }
                }
                catch (ExternalException ex)
                {
                    // Only clipboard access errors are caught on each attempt. The last such
                    // message is kept and reported if every attempt fails.
                    error = "剪贴板正忙：" + FriendlyComError(ex);
                }
                System.Threading.Thread.Sleep(55);
            }
            if (string.IsNullOrWhiteSpace(error))
                error = "剪贴板没有可读取的图片格式";
            return false;
        }
        catch (Exception ex)
        {
            error = "复制对象失败：" + FriendlyComError(ex);
            return false;
        }
    }
}
