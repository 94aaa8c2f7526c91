/*
 * Writes a picture crop geometry onto a crop object, and compares two geometries field by field
 * within a fixed tolerance.
 */
using System.Collections.Concurrent;
using System.Drawing;
using SyvaRix.Models;
using DrawingColor = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ApplyPictureCropGeometry(dynamic crop, PictureCropGeometry geometry)
    {
        // Picture size is set first, then the shape frame, then the picture offsets, always in
        // this order.
        crop.PictureWidth = geometry.PictureWidth;
        crop.PictureHeight = geometry.PictureHeight;
        crop.ShapeLeft = geometry.ShapeLeft;
        crop.ShapeTop = geometry.ShapeTop;
        crop.ShapeWidth = geometry.ShapeWidth;
        crop.ShapeHeight = geometry.ShapeHeight;
        crop.PictureOffsetX = geometry.PictureOffsetX;
        crop.PictureOffsetY = geometry.PictureOffsetY;
    }

    private static bool PictureCropGeometryMatches(PictureCropGeometry actual, PictureCropGeometry expected)
    {
        // All eight values must be within 0.35 of the expected ones. For example, ShapeLeft 100
        // against 100.3 passes, while 100.4 fails.
        return Math.Abs(actual.ShapeLeft - expected.ShapeLeft) <= 0.35
            && Math.Abs(actual.ShapeTop - expected.ShapeTop) <= 0.35
            && Math.Abs(actual.ShapeWidth - expected.ShapeWidth) <= 0.35
            && Math.Abs(actual.ShapeHeight - expected.ShapeHeight) <= 0.35
            && Math.Abs(actual.PictureWidth - expected.PictureWidth) <= 0.35
            && Math.Abs(actual.PictureHeight - expected.PictureHeight) <= 0.35
            && Math.Abs(actual.PictureOffsetX - expected.PictureOffsetX) <= 0.35
            && Math.Abs(actual.PictureOffsetY - expected.PictureOffsetY) <= 0.35;
    }
}
