/*
 * Computes crop geometry for a picture whose visible frame shrinks to a sub-rectangle of its
 * current frame, shifting the picture offset by the change in frame centre; also tests whether a
 * shape's rotation is close to zero.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool IsEffectivelyUnrotated(dynamic shape)
    {
        try
        {
            double rotation = Convert.ToDouble(shape.Rotation) % 360.0;
            if (rotation < 0) rotation += 360.0;
            // Modulo keeps the sign, so negatives are wrapped: -0.03 becomes 359.97, which counts
            // as unrotated within the 0.05 tolerance.
            return rotation <= 0.05 || 360.0 - rotation <= 0.05;
        }
        catch
        {
            // Any failure reading or converting Rotation counts as rotated.
            return false;
        }
    }

    internal static bool TryCalculatePictureCropGeometry(
        PictureCropGeometry source,
        double targetLeft,
        double targetTop,
        double targetWidth,
        double targetHeight,
        out PictureCropGeometry target)
    {
        target = default;
        if (!source.IsValid
            || !IsFinite(targetLeft)
            || !IsFinite(targetTop)
            || !IsFinite(targetWidth)
            || !IsFinite(targetHeight)
            || targetWidth <= 0
            || targetHeight <= 0)
        {
            return false;
        }

        // The target must lie inside the source frame, allowing 0.1 of slack per edge.
        if (targetLeft < source.ShapeLeft - 0.1
            || targetTop < source.ShapeTop - 0.1
            || targetLeft + targetWidth > source.ShapeLeft + source.ShapeWidth + 0.1
            || targetTop + targetHeight > source.ShapeTop + source.ShapeHeight + 0.1)
        {
            return false;
        }

        double sourceCenterX = source.ShapeLeft + source.ShapeWidth / 2.0;
        double sourceCenterY = source.ShapeTop + source.ShapeHeight / 2.0;
        double targetCenterX = targetLeft + targetWidth / 2.0;
        double targetCenterY = targetTop + targetHeight / 2.0;
        // For a source spanning 0–100 (centre 50) and a target spanning 0–50 (centre 25), the X
        // offset grows by 25; picture size is unchanged.
        target = new PictureCropGeometry(
            targetLeft,
            targetTop,
            targetWidth,
            targetHeight,
            source.PictureWidth,
            source.PictureHeight,
            source.PictureOffsetX + sourceCenterX - targetCenterX,
            source.PictureOffsetY + sourceCenterY - targetCenterY);
        return target.IsValid;
    }
}
