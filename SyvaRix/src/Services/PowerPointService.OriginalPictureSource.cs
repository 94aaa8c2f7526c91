/*
 * Helpers for getting a picture's original bytes and for placing shapes in z-order. Linked
 * pictures are read straight from their source file, capped at MaximumOriginalPictureBytes.
 * Embedded and slide-background pictures are read from the presentation file on disk, opened for
 * reading with sharing flags that allow other writers and deletion, and then passed to
 * stream-based overloads. Each reader returns false with a message in error instead of throwing.
 * MoveShapeNearOriginalZOrder sends a shape backward one step at a time until it reaches a target
 * position.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime;
using System.Security.Cryptography;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {


        private static void MoveShapeNearOriginalZOrder(dynamic shape, int? originalZ)
        {
            // A null target means no position is known, so the shape is not moved.
            if (!originalZ.HasValue) return;

            // Each pass moves the shape back one step; AnimationTimelineLayerShapeLimit bounds the
            // number of passes, and any COM error stops early. For example, position 9 with target
            // 6 takes three SendBackward calls.
            for (var attempt = 0; attempt < AnimationTimelineLayerShapeLimit; attempt++)
            {
                try
                {
                    var currentZ = Convert.ToInt32(shape.ZOrderPosition);
                    if (currentZ <= originalZ.Value)
                        break;
                    shape.ZOrder(msoSendBackward);
                }
                catch { break; }
            }
        }


        private string? TryReadActivePresentationPath()
        {
            try
            {
                if (!Connect(false)) return null;
                // Any failure, including having no active presentation, yields null.
                return Convert.ToString(Application!.ActivePresentation.FullName)?.Trim();
            }
            catch { return null; }
        }

        private static bool TryReadPositiveInt(Func<object?> read, out int value)
        {
            value = 0;
            try
            {
                // Returns true only for a positive number; a non-positive number is still left in
                // value, while an exception resets it to 0.
                value = Convert.ToInt32(read());
                return value > 0;
            }
            catch { value = 0; return false; }
        }

        private static bool TryReadLinkedPictureSource(object? shapeObject, out byte[] imageBytes, out string extension, out string error)
        {
            imageBytes = Array.Empty<byte>();
            extension = string.Empty;
            error = string.Empty;

            dynamic shape = shapeObject!;
            // A shape that is not a linked picture returns false with an empty error, so callers
            // can tell "does not apply" from a real failure.
            try { if (Convert.ToInt32(shape.Type) != msoLinkedPicture) return false; }
            catch { return false; }

            string sourcePath;
            try
            {
                sourcePath = Convert.ToString(shape.LinkFormat.SourceFullName)?.Trim() ?? string.Empty;
            }
            catch
            {
                error = "链接图片的原始文件路径不可用";
                return false;
            }

            // A blank path and a file that cannot be reached both fail before any read.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                error = "链接图片的原始文件不可访问";
                return false;
            }

            try
            {
                var length = new FileInfo(sourcePath).Length;
                // The size is checked from file info before reading, and the byte count is checked
                // again after reading in case it differs.
                if (length <= 0 || length > MaximumOriginalPictureBytes)
                {
                    error = "链接图片过大或为空，无法复制到剪贴板";
                    return false;
                }

                imageBytes = File.ReadAllBytes(sourcePath);
                if (imageBytes.Length == 0 || imageBytes.Length > MaximumOriginalPictureBytes)
                {
                    error = "链接图片过大或为空，无法复制到剪贴板";
                    return false;
                }

                // The extension keeps the leading dot, as Path.GetExtension returns it, for
                // example ".png".
                extension = Path.GetExtension(sourcePath);
                return true;
            }
            catch
            {
                error = "读取链接图片的原始文件失败";
                return false;
            }
        }


        internal static bool TryReadEmbeddedPictureFromOpenXmlPackage(
            string presentationPath,
            int slideIndex,
            int shapeId,
            out OriginalPicturePayload payload,
            out string error)
        {
            payload = new OriginalPicturePayload();
            error = string.Empty;
            // A blank or missing path fails before any file is opened.
            if (string.IsNullOrWhiteSpace(presentationPath) || !File.Exists(presentationPath))
            {
                error = "原图所在的 PowerPoint 文件不可用";
                return false;
            }
            try
            {
                // The ReadWrite and Delete share flags let the read go ahead while another process
                // has the file open for writing.
                using var stream = new FileStream(presentationPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return TryReadEmbeddedPictureFromOpenXmlPackage(stream, slideIndex, shapeId, out payload, out error);
            }
            catch (InvalidDataException)
            {
                // InvalidDataException, which the compression library throws for a damaged or
                // incomplete archive, gets its own message that asks the user to retry.
                error = "PowerPoint 文件正在保存或不是可读取的 Open XML 文稿，请稍后重试";
                return false;
            }
            catch
            {
                error = "读取 PowerPoint 文件中的原图失败";
                return false;
            }
        }

        internal static bool TryReadSlideBackgroundPictureFromOpenXmlPackage(
            string presentationPath,
            int slideIndex,
            out OriginalPicturePayload payload,
            out string error)
        {
            payload = new OriginalPicturePayload();
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(presentationPath) || !File.Exists(presentationPath))
            {
                error = "背景原图所在的 PowerPoint 文件不可用";
                return false;
            }
            try
            {
                // Same pattern as the embedded-picture reader, keyed by slide index only.
                using var stream = new FileStream(presentationPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return TryReadSlideBackgroundPictureFromOpenXmlPackage(stream, slideIndex, out payload, out error);
            }
            catch (InvalidDataException)
            {
                error = "PowerPoint 文件正在保存或不是可读取的 Open XML 文稿，请稍后重试";
                return false;
            }
            catch
            {
                error = "读取 PowerPoint 文件中的背景原图失败";
                return false;
            }
        }

    }
}
