/*
 * Converts OCR scope settings to and from their string keys, builds invariant slide-and-shape
 * keys, and maps an OCR block's pixel rectangle onto slide coordinates of the picture it came
 * from. A source with an exported rotation has the block's centre rotated about the picture's
 * centre.
 */
using System;
using SyvaRix.Models;

namespace SyvaRix.Services;

internal readonly record struct OcrPlacementGeometry(
    double Left,
    double Top,
    double Width,
    double Height,
    double Rotation);

internal static class OcrWorkflowLogic
{
    /// <summary>
    /// Null or unknown text falls back to SelectedPictures. ScopeKey is the inverse, so each scope
    /// round-trips through its key.
    /// </summary>
    public static OcrScope ParseScope(string? value) => value switch
    {
        "selectedSlides" => OcrScope.SelectedSlides,
        "allSlides" => OcrScope.AllSlides,
        _ => OcrScope.SelectedPictures,
    };

    public static string ScopeKey(OcrScope scope) => scope switch
    {
        OcrScope.SelectedSlides => "selectedSlides",
        OcrScope.AllSlides => "allSlides",
        _ => "selectedPictures",
    };

    /// <summary>
    /// The invariant culture keeps the key as plain digits, such as "12:5", whatever the current
    /// culture.
    /// </summary>
    public static string SourceKey(int slideId, int shapeId)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{slideId}:{shapeId}");

    public static bool TryMapBlock(
        PptOcrImageSource source,
        BaiduOcrTextBlock block,
        out OcrPlacementGeometry geometry)
    {
        geometry = default;
        // A zero or negative size on either side would make the scale below meaningless, so no
        // geometry is produced.
        if (source.PixelWidth <= 0 || source.PixelHeight <= 0 || source.Width <= 0 || source.Height <= 0)
        {
            return false;
        }

        // The block is clipped to the image, so a block straddling an edge keeps only its visible
        // part, and one wholly outside gives zero size and returns false.
        var left = Math.Clamp(block.Left, 0, source.PixelWidth);
        var top = Math.Clamp(block.Top, 0, source.PixelHeight);
        var width = Math.Clamp(block.Width, 0, source.PixelWidth - left);
        var height = Math.Clamp(block.Height, 0, source.PixelHeight - top);
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // Points per pixel on each axis: a 1000 px wide image shown 500 pt wide scales by 0.5, so
        // a 200 px block becomes 100 pt.
        var horizontalScale = source.Width / source.PixelWidth;
        var verticalScale = source.Height / source.PixelHeight;
        var pointWidth = width * horizontalScale;
        var pointHeight = height * verticalScale;
        var localCenterX = source.Left + (left + width / 2.0) * horizontalScale;
        var localCenterY = source.Top + (top + height / 2.0) * verticalScale;
        var parentCenterX = source.Left + source.Width / 2.0;
        var parentCenterY = source.Top + source.Height / 2.0;
        // Rotation is applied only when the source says its export was normalized. The centre
        // offset is then turned by the standard 2D rotation, so an offset of (10, 0) at 90°
        // becomes (0, 10).
        var normalizedRotation = source.ExportNormalizedRotation ? source.Rotation : 0;
        var angle = normalizedRotation * Math.PI / 180.0;
        var offsetX = localCenterX - parentCenterX;
        var offsetY = localCenterY - parentCenterY;
        var rotatedCenterX = parentCenterX + offsetX * Math.Cos(angle) - offsetY * Math.Sin(angle);
        var rotatedCenterY = parentCenterY + offsetX * Math.Sin(angle) + offsetY * Math.Cos(angle);

        // The box keeps its unrotated size and is placed so its centre lands on the rotated
        // centre, carrying the same rotation so the shape turns with the picture.
        geometry = new OcrPlacementGeometry(
            rotatedCenterX - pointWidth / 2,
            rotatedCenterY - pointHeight / 2,
            pointWidth,
            pointHeight,
            normalizedRotation);
        return true;
    }
}
