/*
 * Clips a shape to the slide area by making a duplicate, adding an invisible rectangle the size of
 * the slide, and intersecting the two through TryMergeIntersect. If that works, the original shape
 * is deleted and the result is moved back near the original's stacking position, which is read
 * before anything changes. Whenever no result is kept, the finally block removes the duplicate and
 * the rectangle.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private bool TryClipShapeToSlide(dynamic slide, dynamic shape, double slideWidth, double slideHeight, out dynamic clipped)
    {
        clipped = null;
        dynamic duplicateShape = null;
        dynamic visibleShape = null;
        // This is read before Duplicate and AddShape add new shapes to the slide, so the clipped
        // result can be put back at about the same stacking position.
        var sourceZOrder = TryGetZOrderPosition(shape);

        try
        {
            try
            {
                // A locked shape is left untouched. If Locked cannot be read, the empty catch lets
                // clipping go ahead.
                if (Convert.ToInt32(shape.Locked) != 0)
                {
                    return false;
                }
            }
            catch
            {
            }

            var duplicateRange = shape.Duplicate();
            duplicateShape = duplicateRange.Item(1);
            // Lines the duplicate up with the source so that the intersection covers the same area
            // the source occupies.
            duplicateShape.Left = shape.Left;
            duplicateShape.Top = shape.Top;
            visibleShape = slide.Shapes.AddShape(msoShapeRectangle, 0, 0, slideWidth, slideHeight);
            try
            {
                visibleShape.Fill.Transparency = 1.0;
            }
            catch
            {
            }

            try
            {
                visibleShape.Line.Visible = msoFalse;
            }
            catch
            {
            }

            // Null names become empty strings, so the array passed to Shapes.Range holds only
            // strings.
            var shapeNames = new[]
            {
                Convert.ToString(duplicateShape.Name) ?? string.Empty,
                Convert.ToString(visibleShape.Name) ?? string.Empty
            };
            var range = slide.Shapes.Range(shapeNames);
            if (!TryMergeIntersect(range, duplicateShape, out clipped))
            {
                return false;
            }

            // The merge can report success without returning the new shape. In that case the
            // current selection is tried, and then the last shape on the slide.
            if (clipped == null)
            {
                clipped = TryGetFirstSelectedShape();
            }

            if (clipped == null)
            {
                clipped = TryGetLastShape(slide);
            }

            if (clipped == null)
            {
                return false;
            }

            // The source is removed only after a result exists. If deleting the source fails, the
            // result is deleted instead, so the slide does not keep both.
            if (!TryDeleteShape(shape))
            {
                TryDeleteShape(clipped);
                clipped = null;
                return false;
            }

            MoveShapeNearOriginalZOrder(clipped, sourceZOrder);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Whenever clipped ends up null (a locked shape, a failed merge, a failed deletion or
            // an exception), the helper shapes made above are deleted.
            if (clipped == null)
            {
                TryDeleteShape(duplicateShape);
                TryDeleteShape(visibleShape);
            }
        }
    }
}
