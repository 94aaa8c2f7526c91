/*
 * Captures where the current PowerPoint selection sits so that a picture can later be placed there
 * or can replace a selected shape. It records the active presentation and slide identity, then the
 * combined bounds of all selected shapes. Only when exactly one shape is selected does it also
 * read that shape's id, name, lock state, type, z-order, rotation and crop data. Each read is
 * wrapped in its own catch, so a failing COM property leaves only that field at its default, and a
 * placement object is always returned.
 */
using System;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public PptPicturePlacement CapturePicturePlacement()
    {
        var placement = new PptPicturePlacement();

        // Any unexpected failure falls through to the final return, so the caller gets whatever
        // fields were filled before it.
        try
        {
            var slide = GetActiveSlide();
            if (slide == null)
            {
                return placement;
            }

            try { placement.PresentationFullName = Convert.ToString(Application.ActivePresentation.FullName) ?? string.Empty; } catch { }
            try { placement.PresentationName = Convert.ToString(Application.ActivePresentation.Name) ?? string.Empty; } catch { }
            try { placement.SlideId = Convert.ToInt32(slide.SlideID); } catch { }
            try { placement.SlideIndex = Convert.ToInt32(slide.SlideIndex); } catch { }

            var shapes = GetSelectedShapes();
            // Without a bounds union, the result keeps the presentation and slide fields but
            // HasBounds stays false.
            if (!TryGetShapeBoundsUnion(shapes, out var left, out var top, out var width, out var height))
            {
                return placement;
            }

            placement.HasBounds = true;
            placement.Left = left;
            placement.Top = top;
            placement.Width = width;
            placement.Height = height;

            // For two selected pictures, the bounds span both, but no shape id, type or
            // ReplaceTarget is recorded.
            if (shapes.Count != 1)
            {
                return placement;
            }

            dynamic shape = shapes[0];
            try { placement.ShapeId = Convert.ToInt32(shape.Id); } catch { }
            placement.ShapeName = TryGetShapeName(shape);
            placement.IsLocked = IsConfirmedLocked(shape);
            try { placement.ShapeType = Convert.ToInt32(shape.Type); } catch { }
            try { placement.AutoShapeType = Convert.ToInt32(shape.AutoShapeType); } catch { }
            try { placement.ZOrderPosition = Convert.ToInt32(shape.ZOrderPosition); } catch { }
            try { placement.Rotation = Convert.ToDouble(shape.Rotation); } catch { }

            placement.ReplaceTarget =
                placement.ShapeType == msoLinkedPicture ||
                placement.ShapeType == msoPicture;

            // A shape whose fill is a picture also counts as a replace target, and |= keeps a true
            // value already set from the type check.
            try
            {
                placement.ReplacePictureFill =
                    Convert.ToInt32(shape.Fill.Type) == msoFillPicture;
                placement.ReplaceTarget |= placement.ReplacePictureFill;
            }
            catch
            {
            }

            // Offsets and crop geometry are read in nested blocks. A failure reading Crop still
            // keeps the four offsets with HasCropOffsets true. A failure partway through the
            // offsets leaves the values already read, but HasCropOffsets stays false.
            try
            {
                dynamic pictureFormat = shape.PictureFormat;
                placement.CropLeft = Convert.ToDouble(pictureFormat.CropLeft);
                placement.CropRight = Convert.ToDouble(pictureFormat.CropRight);
                placement.CropTop = Convert.ToDouble(pictureFormat.CropTop);
                placement.CropBottom = Convert.ToDouble(pictureFormat.CropBottom);
                placement.HasCropOffsets = true;

                try
                {
                    dynamic cropMetrics = pictureFormat.Crop;
                    placement.CropShapeWidth = Convert.ToDouble(cropMetrics.ShapeWidth);
                    placement.CropShapeHeight = Convert.ToDouble(cropMetrics.ShapeHeight);
                    placement.CropPictureWidth = Convert.ToDouble(cropMetrics.PictureWidth);
                    placement.CropPictureHeight = Convert.ToDouble(cropMetrics.PictureHeight);
                    placement.CropOffsetX = Convert.ToDouble(cropMetrics.PictureOffsetX);
                    placement.CropOffsetY = Convert.ToDouble(cropMetrics.PictureOffsetY);
                    placement.HasCropGeometry = true;
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
        catch
        {
        }

        return placement;
    }
}
