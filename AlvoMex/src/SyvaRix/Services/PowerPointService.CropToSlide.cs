/*
 * Crops the selected shapes to the active slide's area and counts each outcome in a
 * CropExtraResult. Shapes already inside the slide are left alone. Shapes with no overlap are
 * deleted. Pictures are cropped in place, and other shapes go to a clipping helper that may return
 * a new shape. Only the shapes that were cropped or created end up selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        /// <summary>
        /// Shape type values that IsPictureShape treats as pictures.
        /// </summary>
        private const int msoLinkedPicture = 11;
        private const int msoPicture = 13;

        public CropExtraResult CropSelectedShapesToSlide()
        {
            CropExtraResult result = new CropExtraResult();
            List<dynamic> selectedShapes = GetSelectedShapes();
            result.SelectedObjects = selectedShapes.Count;
            // With nothing selected, the zeroed result is returned and the selection is left
            // unchanged.
            if (selectedShapes.Count == 0) return result;
            dynamic slide = GetActiveSlide();
            if (slide == null)
            {
                // Without an active slide, every selected shape counts as failed.
                result.FailedObjects = selectedShapes.Count;
                return result;
            }
            var slideSize = GetSlideSize();
            double slideWidth = slideSize.Item1, slideHeight = slideSize.Item2;
            var replacement = new List<dynamic>();

            foreach (dynamic shape in selectedShapes)
            {
                double left, top, width, height;
                double right, bottom;
                if (!TryGetShapeBounds(shape, out left, out top, out width, out height))
                {
                    result.FailedObjects++;
                    continue;
                }
                right = left + width;
                bottom = top + height;
                // Edges are inclusive, so a shape exactly touching the slide border counts as
                // inside.
                if (left >= 0 && top >= 0 && right <= slideWidth && bottom <= slideHeight)
                {
                    result.InsideObjects++;
                    continue;
                }
                result.OutOfBoundsObjects++;

                double clippedLeft = Math.Max(0, left);
                double clippedTop = Math.Max(0, top);
                double clippedRight = Math.Min(slideWidth, right);
                double clippedBottom = Math.Min(slideHeight, bottom);
                // On a slide 960 wide, a shape with left 1000 and width 100 gives clippedLeft 1000
                // and clippedRight 960, so it has no overlap and is deleted; a zero-width overlap
                // is deleted too.
                if (clippedRight <= clippedLeft || clippedBottom <= clippedTop)
                {
                    if (TryDeleteShape(shape)) result.DeletedOutsideObjects++;
                    else result.FailedObjects++;
                    continue;
                }

                if (IsPictureShape(shape))
                {
                    if (TryCropPictureToSlideInPlace(shape, clippedLeft, clippedTop, clippedRight - clippedLeft, clippedBottom - clippedTop))
                    {
                        result.CroppedObjects++;
                        replacement.Add(shape);
                    }
                    else result.FailedObjects++;
                    continue;
                }

                dynamic newShape = null;
                if (TryClipShapeToSlide(slide, shape, slideWidth, slideHeight, out newShape))
                {
                    result.CroppedObjects++;
                    // A null new shape still counts as cropped but is not added to the selection.
                    if (newShape != null) replacement.Add(newShape);
                }
                else result.FailedObjects++;
            }
            // Inside and deleted shapes are left out, so the new selection holds only cropped
            // results.
            SelectShapes(replacement);
            return result;
        }

        private static bool IsPictureShape(dynamic shape)
        {
            try
            {
                // Any failure reading Type makes the shape a non-picture, so it takes the clipping
                // path.
                int type = Convert.ToInt32(shape.Type);
                return type == msoPicture || type == msoLinkedPicture;
            }
            catch
            {
                return false;
            }
        }
    }
}
