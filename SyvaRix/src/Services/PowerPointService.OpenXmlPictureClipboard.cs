/*
 * Reads the original bytes of a picture, or of a slide's picture background, out of a PowerPoint
 * Open XML package, and places images on the Windows clipboard; it also hides the selected shapes.
 * Picture reads map the 1-based slide index to a slide part through presentation.xml and its
 * relationships, find the shape's blip, and follow that blip's embed relationship to a media part.
 * Background reads start at the slide and then walk to its layout and master until a p:bg is
 * found. Each resolved part path must pass IsSafePowerPointPartPath before it is opened. Clipboard
 * writes build CF_DIB and PNG data once, then put them on the clipboard in one open/close cycle,
 * retrying while another process holds it.
 */
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using SyvaRix.Models;
using DrawingImagingFormat = System.Drawing.Imaging.ImageFormat;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Returns true with the picture's bytes and extension when the shape with this cNvPr id on the
    /// 1-based slide has an embedded blip. Otherwise it returns false with a user-facing message in
    /// error.
    /// </summary>
    internal static bool TryReadEmbeddedPictureFromOpenXmlPackage(
        Stream packageStream,
        int slideIndex,
        int shapeId,
        out OriginalPicturePayload payload,
        out string error)
    {
        // Outputs are set before any check, so every false return leaves an empty payload and the
        // message of the step that failed.
        payload = new OriginalPicturePayload();
        error = string.Empty;
        // Slide and shape numbers are 1-based, so zero or negative values are rejected before the
        // archive is opened.
        if (packageStream is null || !packageStream.CanRead || slideIndex <= 0 || shapeId <= 0)
        {
            error = "原图定位参数无效";
            return false;
        }

        try
        {
            // leaveOpen keeps the caller's stream usable after the archive is disposed at the end
            // of this block.
            using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true);
            var presentation = LoadOpenXmlDocument(archive, "ppt/presentation.xml", out error);
            if (presentation is null) return false;
            var presentationRelationships = LoadOpenXmlDocument(archive, "ppt/_rels/presentation.xml.rels", out error);
            if (presentationRelationships is null) return false;

            XNamespace p = OpenXmlPresentationNamespace;
            XNamespace a = DrawingMlNamespace;
            XNamespace r = OpenXmlRelationshipNamespace;
            // sldIdLst lists slides in presentation order, and Skip(slideIndex - 1) picks by
            // position. For example, slideIndex 3 skips two entries and takes the third, whose
            // r:id names the relationship to the slide part. An index past the end yields null and
            // the error below.
            var slideId = presentation.Root?.Element(p + "sldIdLst")?
                .Elements(p + "sldId")
                .Skip(slideIndex - 1)
                .FirstOrDefault()?
                .Attribute(r + "id")?.Value;
            if (string.IsNullOrWhiteSpace(slideId))
            {
                error = "无法定位当前幻灯片的原图";
                return false;
            }

            if (!TryGetRelationshipTarget(presentationRelationships, slideId, out var slideTarget, out error))
            {
                return false;
            }
            // For example, a target of "slides/slide2.xml" resolves against ppt/presentation.xml
            // to "ppt/slides/slide2.xml".
            var slidePartPath = ResolveOpenXmlPartPath("ppt/presentation.xml", slideTarget);
            if (!IsSafePowerPointPartPath(slidePartPath))
            {
                error = "当前幻灯片的原图关系无效";
                return false;
            }
            var slide = LoadOpenXmlDocument(archive, slidePartPath, out error);
            if (slide is null) return false;

            // Finds the first non-visual properties element whose id equals the shape id as
            // invariant text. It then climbs to the nearest enclosing p:pic or p:sp, because
            // Ancestors runs from the nearest parent outward; a match with neither ancestor gives
            // null.
            var shape = slide.Descendants(p + "cNvPr")
                .FirstOrDefault(node => string.Equals(node.Attribute("id")?.Value, shapeId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))?
                .Ancestors()
                .FirstOrDefault(node => node.Name == p + "pic" || node.Name == p + "sp");
            if (shape is null)
            {
                error = "未在当前幻灯片找到所选图片的原图关系";
                return false;
            }

            // A blip inside a blipFill, in either the p or the a namespace, wins. Otherwise any
            // a:blip anywhere under the shape is used.
            var blip = shape.Descendants()
                .Where(node => node.Name == p + "blipFill" || node.Name == a + "blipFill")
                .SelectMany(node => node.Elements(a + "blip"))
                .FirstOrDefault()
                ?? shape.Descendants(a + "blip").FirstOrDefault();
            // r:embed points at a part inside the package. A blip that carries only r:link refers
            // to an outside file, which gets its own message below.
            var relationshipId = blip?.Attribute(r + "embed")?.Value;
            if (string.IsNullOrWhiteSpace(relationshipId))
            {
                error = blip?.Attribute(r + "link") != null
                    ? "链接图片的原始文件不可访问"
                    : "所选图片不包含可读取的嵌入原图";
                return false;
            }

            // The blip's relationship id is looked up in the slide's own .rels part, not the
            // presentation's.
            return TryReadEmbeddedImagePartFromRelationship(archive, slidePartPath, relationshipId, out payload, out error);
        }
        catch (InvalidDataException)
        {
            // ZipArchive throws InvalidDataException for a damaged or incomplete archive, and this
            // is reported as a state worth retrying.
            error = "PowerPoint 文件正在保存或不是可读取的 Open XML 文稿，请稍后重试";
            return false;
        }
        catch
        {
            // Any other failure collapses to one generic message, so no exception leaves the
            // method.
            error = "读取 PowerPoint 文件中的原图失败";
            return false;
        }
    }

    /// <summary>
    /// Uses the same slide lookup as the picture reader, but searches the slide, then its inherited
    /// layout and master, for a picture background instead of a shape.
    /// </summary>
    internal static bool TryReadSlideBackgroundPictureFromOpenXmlPackage(
        Stream packageStream,
        int slideIndex,
        out OriginalPicturePayload payload,
        out string error)
    {
        payload = new OriginalPicturePayload();
        error = string.Empty;
        if (packageStream is null || !packageStream.CanRead || slideIndex <= 0)
        {
            error = "背景原图定位参数无效";
            return false;
        }

        try
        {
            using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true);
            var presentation = LoadOpenXmlDocument(archive, "ppt/presentation.xml", out error);
            if (presentation is null) return false;
            var presentationRelationships = LoadOpenXmlDocument(archive, "ppt/_rels/presentation.xml.rels", out error);
            if (presentationRelationships is null) return false;

            XNamespace p = OpenXmlPresentationNamespace;
            XNamespace r = OpenXmlRelationshipNamespace;
            var slideId = presentation.Root?.Element(p + "sldIdLst")?
                .Elements(p + "sldId")
                .Skip(slideIndex - 1)
                .FirstOrDefault()?
                .Attribute(r + "id")?.Value;
            if (string.IsNullOrWhiteSpace(slideId))
            {
                error = "无法定位当前幻灯片的背景";
                return false;
            }

            if (!TryGetRelationshipTarget(presentationRelationships, slideId, out var slideTarget, out error))
            {
                return false;
            }
            var slidePartPath = ResolveOpenXmlPartPath("ppt/presentation.xml", slideTarget);
            if (!IsSafePowerPointPartPath(slidePartPath))
            {
                error = "当前幻灯片的背景关系无效";
                return false;
            }

            // A fresh case-insensitive set records the parts visited in this one walk.
            return TryReadPictureBackgroundFromPart(
                archive,
                slidePartPath,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                out payload,
                out error);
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

    /// <summary>
    /// Recursive step: if the part has a p:bg, its first a:blip decides the result with no further
    /// fallback. If it has none, the first slideLayout or slideMaster relationship in the part's
    /// .rels is followed and the step repeats there, so a slide leads to its layout and the layout
    /// to its master.
    /// </summary>
    private static bool TryReadPictureBackgroundFromPart(
        ZipArchive archive,
        string partPath,
        ISet<string> visitedParts,
        out OriginalPicturePayload payload,
        out string error)
    {
        payload = new OriginalPicturePayload();
        error = string.Empty;
        // Add returns false for a part already seen, so revisiting a part ends the walk with a
        // failure instead of recursing again.
        if (!IsSafePowerPointPartPath(partPath) || !visitedParts.Add(partPath))
        {
            error = "背景原图关系无效";
            return false;
        }

        var document = LoadOpenXmlDocument(archive, partPath, out error);
        if (document is null) return false;

        XNamespace p = OpenXmlPresentationNamespace;
        XNamespace a = DrawingMlNamespace;
        XNamespace r = OpenXmlRelationshipNamespace;
        var background = document.Descendants(p + "bg").FirstOrDefault();
        // A p:bg filled with a colour or a theme reference has no blip and fails here. Inherited
        // parts are not consulted once the current part declares its own background.
        if (background is not null)
        {
            var blip = background.Descendants(a + "blip").FirstOrDefault();
            var backgroundRelationshipId = blip?.Attribute(r + "embed")?.Value;
            if (string.IsNullOrWhiteSpace(backgroundRelationshipId))
            {
                error = blip?.Attribute(r + "link") != null
                    ? "背景链接图片的原始文件不可访问"
                    : "当前幻灯片背景不是图片填充";
                return false;
            }

            return TryReadEmbeddedImagePartFromRelationship(
                archive,
                partPath,
                backgroundRelationshipId,
                out payload,
                out error);
        }

        // The .rels part sits beside the part: ppt/slideLayouts/slideLayout1.xml has its
        // relationships in ppt/slideLayouts/_rels/slideLayout1.xml.rels.
        var relationshipsPath = BuildRelationshipPartPath(partPath);
        var relationships = LoadOpenXmlDocument(archive, relationshipsPath, out var relationshipsLoadError);
        if (relationships is null)
        {
            error = relationshipsLoadError;
            return false;
        }

        XNamespace packageR = OpenXmlPackageRelationshipNamespace;
        // The relationship type is matched only by its suffix, and only the first matching
        // relationship is followed.
        var inheritedBackground = relationships.Root?.Elements(packageR + "Relationship")
            .FirstOrDefault(relationship =>
            {
                var type = relationship.Attribute("Type")?.Value ?? string.Empty;
                return type.EndsWith("/slideLayout", StringComparison.OrdinalIgnoreCase)
                    || type.EndsWith("/slideMaster", StringComparison.OrdinalIgnoreCase);
            });
        if (inheritedBackground is null)
        {
            error = "当前幻灯片及其母版中未找到图片背景";
            return false;
        }

        var relationshipId = inheritedBackground.Attribute("Id")?.Value;
        var targetError = string.Empty;
        if (string.IsNullOrWhiteSpace(relationshipId)
            || !TryGetRelationshipTarget(relationships, relationshipId, out var target, out targetError))
        {
            // A relationship without an Id gets the generic message; a failed target lookup keeps
            // the lookup's own message.
            error = string.IsNullOrWhiteSpace(relationshipId) ? "背景原图关系无效" : targetError;
            return false;
        }

        // For example, "../slideLayouts/slideLayout1.xml" from ppt/slides/slide1.xml resolves to
        // ppt/slideLayouts/slideLayout1.xml.
        var targetPath = ResolveOpenXmlPartPath(partPath, target);
        if (!IsSafePowerPointPartPath(targetPath))
        {
            error = "背景原图关系无效";
            return false;
        }
        return TryReadPictureBackgroundFromPart(archive, targetPath, visitedParts, out payload, out error);
    }

    /// <summary>
    /// Shared last step for both readers. It reads sourcePart's .rels, resolves relationshipId to a
    /// part path, checks that path, and copies the part's bytes into a payload. The payload's
    /// Extension is taken from the part name, so ppt/media/image3.png gives ".png".
    /// </summary>
    private static bool TryReadEmbeddedImagePartFromRelationship(
        ZipArchive archive,
        string sourcePart,
        string relationshipId,
        out OriginalPicturePayload payload,
        out string error)
    {
        payload = new OriginalPicturePayload();
        error = string.Empty;
        var relationshipsPath = BuildRelationshipPartPath(sourcePart);
        var relationships = LoadOpenXmlDocument(archive, relationshipsPath, out error);
        if (relationships is null) return false;
        if (!TryGetRelationshipTarget(relationships, relationshipId, out var target, out error)) return false;

        var imagePath = ResolveOpenXmlPartPath(sourcePart, target);
        if (!IsSafePowerPointPartPath(imagePath))
        {
            error = "图片原图关系无效";
            return false;
        }

        var entry = FindOpenXmlEntry(archive, imagePath);
        // Length is the uncompressed size recorded in the archive, so empty, missing and oversized
        // parts are refused before anything is decompressed.
        if (entry is null || entry.Length <= 0 || entry.Length > MaximumOriginalPictureBytes)
        {
            error = "原图过大、为空或不存在";
            return false;
        }

        using var input = entry.Open();
        // The initial buffer capacity is capped at 8 MiB (8 * 1024 * 1024 = 8,388,608 bytes);
        // larger parts grow the stream while copying. checked turns an out-of-range cast into an
        // OverflowException.
        using var memory = new MemoryStream(checked((int)Math.Min(entry.Length, 8 * 1024 * 1024)));
        input.CopyTo(memory);
        // The copied length is checked again against the same limits, now on the bytes actually
        // produced by decompression.
        if (memory.Length <= 0 || memory.Length > MaximumOriginalPictureBytes)
        {
            error = "原图过大或为空";
            return false;
        }

        payload = new OriginalPicturePayload
        {
            Bytes = memory.ToArray(),
            Extension = Path.GetExtension(imagePath),
        };
        return true;
    }

    /// <summary>
    /// Returns null with a message both when the entry is missing and when its XML cannot be
    /// parsed, so callers only test for null.
    /// </summary>
    private static XDocument? LoadOpenXmlDocument(ZipArchive archive, string partPath, out string error)
    {
        error = string.Empty;
        var entry = FindOpenXmlEntry(archive, partPath);
        if (entry is null)
        {
            error = "PowerPoint 文件缺少图片关系";
            return null;
        }

        try
        {
            using var stream = entry.Open();
            return XDocument.Load(stream, LoadOptions.None);
        }
        catch
        {
            error = "PowerPoint 文件中的图片关系无法读取";
            return null;
        }
    }

    /// <summary>
    /// Tries the exact entry name first, then a case-insensitive scan of all entries, so
    /// "PPT/Media/Image1.PNG" still matches "ppt/media/image1.png".
    /// </summary>
    private static ZipArchiveEntry? FindOpenXmlEntry(ZipArchive archive, string partPath)
    {
        return archive.GetEntry(partPath)
            ?? archive.Entries.FirstOrDefault(entry => string.Equals(entry.FullName, partPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Finds the relationship by Id with an ordinal, case-sensitive comparison and yields its
    /// Target. A missing relationship, an external target or a blank target each fail with a
    /// message.
    /// </summary>
    private static bool TryGetRelationshipTarget(
        XDocument relationships,
        string relationshipId,
        out string target,
        out string error)
    {
        target = string.Empty;
        error = string.Empty;
        XNamespace packageR = OpenXmlPackageRelationshipNamespace;
        var relationship = relationships.Root?.Elements(packageR + "Relationship")
            .FirstOrDefault(node => string.Equals(node.Attribute("Id")?.Value, relationshipId, StringComparison.Ordinal));
        if (relationship is null)
        {
            error = "PowerPoint 文件缺少图片关系";
            return false;
        }
        // TargetMode="External" means the target lies outside the package, so there is no part to
        // read.
        if (string.Equals(relationship.Attribute("TargetMode")?.Value, "External", StringComparison.OrdinalIgnoreCase))
        {
            error = "链接图片的原始文件不可访问";
            return false;
        }
        target = relationship.Attribute("Target")?.Value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(target))
        {
            error = "PowerPoint 文件中的图片关系无效";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Resolves a target by URI rules. A relative target starts from the source part's folder and
    /// has its "." and ".." segments collapsed, while a target beginning with "/" starts from the
    /// package root. For example, ppt/slides/slide2.xml with "../media/image3.png" gives
    /// "ppt/media/image3.png", and escapes such as "%20" are decoded afterwards.
    /// </summary>
    private static string ResolveOpenXmlPartPath(string sourcePart, string target)
    {
        // The host of the base URI never reaches the result, because only AbsolutePath is kept,
        // without its leading slash.
        var baseUri = new Uri("https://package.example/" + sourcePart.TrimStart('/'), UriKind.Absolute);
        var resolved = new Uri(baseUri, target);
        return Uri.UnescapeDataString(resolved.AbsolutePath.TrimStart('/'));
    }

    /// <summary>
    /// Inserts a _rels folder and appends ".rels", so ppt/presentation.xml becomes
    /// ppt/_rels/presentation.xml.rels.
    /// </summary>
    private static string BuildRelationshipPartPath(string partPath)
    {
        var directory = Path.GetDirectoryName(partPath.Replace('/', Path.DirectorySeparatorChar)) ?? string.Empty;
        var file = Path.GetFileName(partPath);
        // Separators are swapped to the platform's for the Path calls and back again, so the
        // result uses forward slashes as zip entry names do.
        return Path.Combine(directory, "_rels", file + ".rels").Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Accepts only non-blank paths that start with "ppt/" in any case and contain no ".." anywhere
    /// in the string.
    /// </summary>
    private static bool IsSafePowerPointPartPath(string partPath)
    {
        return !string.IsNullOrWhiteSpace(partPath)
            && partPath.StartsWith("ppt/", StringComparison.OrdinalIgnoreCase)
            && partPath.IndexOf("..", StringComparison.Ordinal) < 0;
    }

    /// <summary>
    /// Encodes the image as PNG first and passes those bytes with ".png", so
    /// CreateClipboardPngBytes reuses them instead of encoding a second time.
    /// </summary>
    internal static void SetImageClipboardWithRetry(Image image)
    {
        using var memory = new MemoryStream();
        using (var pngSource = new System.Drawing.Bitmap(image))
        {
            pngSource.Save(memory, DrawingImagingFormat.Png);
            SetOriginalImageClipboardWithRetry(pngSource, memory.ToArray(), ".png");
        }
    }

    /// <summary>
    /// Both clipboard formats are built once, before the loop, and only the native write is
    /// retried. It makes up to 6 attempts with a 60 ms pause after each failure, about 360 ms of
    /// waiting in total. If every attempt fails, the last exception is thrown.
    /// </summary>
    private static void SetOriginalImageClipboardWithRetry(
        Image image,
        byte[] originalBytes,
        string extension)
    {
        var pngBytes = CreateClipboardPngBytes(image, originalBytes, extension);
        var dibBytes = CreateClipboardDibBytes(image);
        System.Exception? lastError = null;
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                SetNativeImageClipboard(dibBytes, pngBytes);
                return;
            }
            catch (System.Exception ex)
            {
                // Another application can keep the clipboard briefly busy.
                lastError = ex;
                Thread.Sleep(60);
            }
        }
        if (lastError is not null) throw lastError;
    }

    /// <summary>
    /// The original bytes pass through only when they are non-empty and the extension is ".png".
    /// Any other format, such as ".jpg", is re-encoded from the decoded image.
    /// </summary>
    private static byte[] CreateClipboardPngBytes(Image image, byte[] originalBytes, string extension)
    {
        if (string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) && originalBytes is not null && originalBytes.Length > 0)
        {
            return originalBytes;
        }
        using var memory = new MemoryStream();
        using var pngSource = new System.Drawing.Bitmap(image);
        pngSource.Save(memory, DrawingImagingFormat.Png);
        return memory.ToArray();
    }

    /// <summary>
    /// The size estimate counts 4 bytes per pixel and is computed in long. For 50,000 × 50,000
    /// pixels it is 10,000,000,000, which would overflow an int but compares correctly here.
    /// </summary>
    private static byte[] CreateClipboardDibBytes(Image image)
    {
        // Reject impossible dimensions before allocating memory.
        if (image.Width <= 0
            || image.Height <= 0
            || (long)image.Width * image.Height * 4L > MaximumClipboardDibBytes)
        {
            throw new InvalidDataException("图片像素过大，无法生成跨应用粘贴数据");
        }

        using var memory = new MemoryStream();
        using var source = new System.Drawing.Bitmap(image);
        source.Save(memory, DrawingImagingFormat.Bmp);
        var bmpBytes = memory.ToArray();
        // A BMP file begins with a 14-byte BITMAPFILEHEADER. Dropping it leaves the info header
        // and pixel data, which is the layout CF_DIB carries.
        const int fileHeaderBytes = 14;
        // Checks the actual encoded output: it must hold more than the file header and stay within
        // the DIB limit.
        if (bmpBytes.Length <= fileHeaderBytes || bmpBytes.Length - fileHeaderBytes > MaximumClipboardDibBytes)
        {
            throw new InvalidDataException("无法生成跨应用粘贴所需的位图数据");
        }
        var dibBytes = new byte[bmpBytes.Length - fileHeaderBytes];
        Buffer.BlockCopy(bmpBytes, fileHeaderBytes, dibBytes, 0, dibBytes.Length);
        return dibBytes;
    }

    /// <summary>
    /// Opens the clipboard once and empties it, which takes ownership. It then writes CF_DIB, the
    /// registered "PNG" format and, when possible, "image/png", so paste targets can choose bitmap
    /// or PNG data. CloseClipboard runs in finally on every path after a successful open.
    /// </summary>
    private static void SetNativeImageClipboard(byte[] dibBytes, byte[] pngBytes)
    {
        const uint CF_DIB = 8;
        if (dibBytes is null || dibBytes.Length == 0 || pngBytes is null || pngBytes.Length == 0)
        {
            throw new InvalidDataException("跨应用图片剪贴板数据为空");
        }
        if (!OpenClipboard(nint.Zero))
        {
            throw ClipboardWin32Error("无法打开系统剪贴板");
        }
        var dibHandle = nint.Zero;
        var pngHandle = nint.Zero;
        var mimePngHandle = nint.Zero;
        try
        {
            if (!EmptyClipboard()) throw ClipboardWin32Error("无法清空系统剪贴板");
            dibHandle = CopyBytesToGlobalMemory(dibBytes);
            // After a successful SetClipboardData the system owns the memory. The local handle is
            // therefore cleared so finally does not free it; on failure the handle stays set and
            // is freed there.
            if (SetClipboardData(CF_DIB, dibHandle) == nint.Zero)
            {
                throw ClipboardWin32Error("无法写入 CF_DIB 图片数据");
            }
            dibHandle = nint.Zero;
            // RegisterClipboardFormat returns the same id for the same name in every process,
            // which lets other applications find this data.
            var pngFormat = RegisterClipboardFormat("PNG");
            if (pngFormat == 0) throw ClipboardWin32Error("无法注册 PNG 剪贴板格式");
            pngHandle = CopyBytesToGlobalMemory(pngBytes);
            if (SetClipboardData(pngFormat, pngHandle) == nint.Zero)
            {
                // A failure here throws after CF_DIB has already been placed on the clipboard.
                throw ClipboardWin32Error("无法写入 PNG 图片数据");
            }
            pngHandle = nint.Zero;
            var mimePngFormat = RegisterClipboardFormat("image/png");
            // The "image/png" copy is optional. A failed registration or write raises no error,
            // and any memory it allocated is freed in finally.
            if (mimePngFormat != 0)
            {
                mimePngHandle = CopyBytesToGlobalMemory(pngBytes);
                if (SetClipboardData(mimePngFormat, mimePngHandle) != nint.Zero)
                {
                    mimePngHandle = nint.Zero;
                }
            }
        }
        finally
        {
            if (dibHandle != nint.Zero) GlobalFree(dibHandle);
            if (pngHandle != nint.Zero) GlobalFree(pngHandle);
            if (mimePngHandle != nint.Zero) GlobalFree(mimePngHandle);
            CloseClipboard();
        }
    }

    /// <summary>
    /// Allocates movable global memory, locks it to get a pointer for the copy, and unlocks it
    /// before returning. The caller then owns the handle; the block is freed here only when locking
    /// fails.
    /// </summary>
    private static nint CopyBytesToGlobalMemory(byte[] bytes)
    {
        const uint GMEM_MOVEABLE = 2;
        var handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes.Length);
        if (handle == nint.Zero) throw ClipboardWin32Error("无法分配系统剪贴板内存");
        var pointer = GlobalLock(handle);
        if (pointer == nint.Zero)
        {
            GlobalFree(handle);
            throw ClipboardWin32Error("无法锁定系统剪贴板内存");
        }
        try
        {
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
        }
        finally
        {
            GlobalUnlock(handle);
        }
        return handle;
    }

    /// <summary>
    /// Appends Marshal.GetLastWin32Error to the message as "Win32=&lt;code&gt;".
    /// </summary>
    private static System.Runtime.InteropServices.ExternalException ClipboardWin32Error(string message)
    {
        return new System.Runtime.InteropServices.ExternalException(
            message + "。Win32=" + Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Sets Visible to false on each selected shape through late-bound calls and counts successes
    /// and failures; one failing shape does not stop the rest. With nothing selected, it returns
    /// the result of ShowHiddenOnCurrentSlide instead.
    /// </summary>
    public VisibilityResult HideSelection()
    {
        var result = new VisibilityResult { Mode = "hide" };
        var shapes = GetSelectedShapes();
        result.SelectedObjects = shapes.Count;
        if (shapes.Count == 0)
        {
            return ShowHiddenOnCurrentSlide();
        }

        foreach (dynamic shape in shapes)
        {
            try
            {
                shape.Visible = false;
                result.UpdatedObjects++;
            }
            catch
            {
                result.FailedObjects++;
            }
        }
        return result;
    }
}
