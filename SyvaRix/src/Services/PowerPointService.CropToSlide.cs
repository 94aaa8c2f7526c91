/*
 * Crops the selected shapes to the slide area and tallies each outcome in a CropExtraResult.
 * Shapes fully inside are left alone, shapes wholly off the slide are deleted, pictures are
 * cropped in place, and other shapes are clipped, possibly into a replacement shape. Cropped
 * pictures and replacements then become the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public CropExtraResult CropSelectedShapesToSlide()
    {
        var result = new CropExtraResult();
        var selectedShapes = GetSelectedShapes();
        result.SelectedObjects = selectedShapes.Count;

        if (selectedShapes.Count == 0) return result;

        var slide = GetActiveSlide();
        // Without an active slide there is nothing to clip against, so every selected shape counts
        // as failed.
        if (slide is null)
        {
            result.FailedObjects = selectedShapes.Count;
            return result;
        }

        var (width, height) = GetSlideSize();
        var keepers = new List<object>();

        foreach (var shape in selectedShapes)
        {
            if (!TryGetShapeBounds(shape, out double left, out double top, out double shapeWidth, out double shapeHeight))
            {
                result.FailedObjects++;
                continue;
            }

            var right = left + shapeWidth;
            var bottom = top + shapeHeight;

            // Edges count as inside, so a shape exactly the size of the slide passes untouched.
            if (left >= 0 && top >= 0 && right <= width && bottom <= height)
            {
                result.InsideObjects++;
                continue;
            }

            result.OutOfBoundsObjects++;
            // Intersect the shape rectangle with the slide rectangle; on a 960-wide slide, left
            // -100 with width 200 clips to 0 through 100.
            var clipLeft = Math.Max(0, left);
            var clipTop = Math.Max(0, top);
            var clipRight = Math.Min(width, right);
            var clipBottom = Math.Min(height, bottom);

            // An empty intersection, such as left 1000 on a 960-wide slide giving clipLeft 1000
            // and clipRight 960, means the shape lies wholly off the slide.
            if (clipRight <= clipLeft || clipBottom <= clipTop)
            {
                if (TryDeleteShape(shape))
                {
                    result.DeletedOutsideObjects++;
                }
                else
                {
                    result.FailedObjects++;
                }

                continue;
            }

            if (IsPictureShape(shape))
            {
                if (TryCropPictureToSlideInPlace(shape, clipLeft, clipTop, clipRight - clipLeft, clipBottom - clipTop))
                {
                    result.CroppedObjects++;
                    keepers.Add(shape);
                }
                else
                {
                    result.FailedObjects++;
                }
                continue;
            }

            if (TryClipShapeToSlide(slide, shape, width, height, out object? replacement))
            {
                result.CroppedObjects++;
                if (replacement is not null) keepers.Add(replacement);
            }
            else
            {
                result.FailedObjects++;
            }
        }

        // Shapes that were inside or deleted are not in keepers, so they drop out of the
        // selection.
        SelectShapes(keepers);
        return result;
    }

    private static bool IsPictureShape(dynamic shape)
    {
        try
        {
            // Any failure reading or converting Type lands in the catch, and the shape is treated
            // as not a picture.
            object type = Convert.ToInt32(shape.Type);
            return type is int value && (value == msoLinkedPicture || value == msoPicture);
        }
        catch
        {
            return false;
        }
    }
}
