/*
 * Copies a captured frame, shape type and crop onto a newly inserted picture so it matches the
 * shape it replaces. Each property write has its own try, so a property the host rejects does not
 * stop the others.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ApplyPicturePlacement(object picture, PptPicturePlacement placement)
    {
        dynamic shape = picture;
        // Turning off the aspect lock first lets width and height be set independently, without
        // one rescaling the other.
        try { shape.LockAspectRatio = msoFalse; } catch { }
        try { shape.Left = placement.Left; } catch { }
        try { shape.Top = placement.Top; } catch { }
        try { shape.Width = placement.Width; } catch { }
        try { shape.Height = placement.Height; } catch { }
        try { shape.Rotation = placement.Rotation; } catch { }
        // A value of zero or less means no shape type was captured, and the picture keeps its
        // default outline.
        if (placement.AutoShapeType > 0)
        {
            try { shape.AutoShapeType = placement.AutoShapeType; } catch { }
        }

        // Edge crop offsets are applied only when the snapshot recorded them.
        if (placement.HasCropOffsets)
        {
            try
            {
                dynamic pictureFormat = shape.PictureFormat;
                pictureFormat.CropLeft = placement.CropLeft;
                pictureFormat.CropRight = placement.CropRight;
                pictureFormat.CropTop = placement.CropTop;
                pictureFormat.CropBottom = placement.CropBottom;
            }
            catch
            {
            }
        }

        // Crop geometry is set through the PictureFormat.Crop object as a separate step.
        if (placement.HasCropGeometry)
        {
            try
            {
                dynamic crop = shape.PictureFormat.Crop;
                crop.ShapeWidth = placement.CropShapeWidth;
                crop.ShapeHeight = placement.CropShapeHeight;
                crop.PictureWidth = placement.CropPictureWidth;
                crop.PictureHeight = placement.CropPictureHeight;
                crop.PictureOffsetX = placement.CropOffsetX;
                crop.PictureOffsetY = placement.CropOffsetY;
            }
            catch
            {
            }
        }

        // Position, size and rotation are set again because changing the shape type or crop can
        // change the frame; this final pass leaves it at the captured values.
        try { shape.Left = placement.Left; } catch { }
        try { shape.Top = placement.Top; } catch { }
        try { shape.Width = placement.Width; } catch { }
        try { shape.Height = placement.Height; } catch { }
        try { shape.Rotation = placement.Rotation; } catch { }
    }
}
