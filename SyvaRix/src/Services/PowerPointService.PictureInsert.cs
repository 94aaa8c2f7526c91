/*
 * Inserts a picture file into the active slide. It either centres the picture or puts it in place
 * of a previously captured picture. It also writes selected pictures to PNG files for background
 * removal, or hands one selected picture to PowerPoint's own Remove Background command. Each
 * public method fills a result object and reports failure through its Error text instead of
 * throwing, passing COM exceptions through FriendlyComError. InsertOrReplacePicture falls back to
 * InsertPictureOnCurrentSlide when the placement has no bounds. Replacing in place depends on
 * FindSlideForPlacement and FindShapeForPlacement finding the captured shape again.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public PptImageInsertResult InsertPictureOnCurrentSlide(string imagePath)
    {
        var result = new PptImageInsertResult();
        try
        {
            // An empty or whitespace path and a missing file both stop here, before PowerPoint is
            // touched.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                result.Error = "图片不存在";
                return result;
            }

            dynamic slide = GetActiveSlide();
            if (slide == null)
            {
                result.Error = "未找到当前页";
                return result;
            }

            var bounds = GetCenteredPictureBounds(imagePath);
            // The second and third AddPicture arguments are the link-to-file and
            // save-with-document flags. The frame comes from GetCenteredPictureBounds.
            dynamic picture = slide.Shapes.AddPicture(imagePath, msoFalse, msoTrue, bounds.Left, bounds.Top, bounds.Width, bounds.Height);
            // Selecting the new picture makes it the current selection, so follow-up commands act
            // on it.
            SelectShapes(new object[] { picture });
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Error = FriendlyComError(ex);
        }
        return result;
    }

    // Replaces the captured picture (or its picture fill) in place when it is still there, else puts
    // the picture at the captured bounds, else in the middle of the current slide.
    public PptImageInsertResult InsertOrReplacePicture(string imagePath, PptPicturePlacement? placement)
    {
        // With no captured bounds there is nothing to restore, so the centred insert is used, and
        // it also rejects an empty path.
        if (placement == null || !placement.HasBounds) return InsertPictureOnCurrentSlide(imagePath);

        var result = new PptImageInsertResult();
        try
        {
            // File.Exists returns false for a null or empty path, so those reach the same error
            // without a separate whitespace check.
            if (!File.Exists(imagePath))
            {
                result.Error = "图片不存在";
                return result;
            }

            // If the captured slide cannot be found, the active slide is used instead; the error
            // only appears when neither exists.
            dynamic slide = FindSlideForPlacement(placement) ?? GetActiveSlide();
            if (slide == null)
            {
                result.Error = "原图片所在页面已不存在";
                return result;
            }

            dynamic? target = FindShapeForPlacement(slide, placement);
            // In the picture-fill case the image replaces the existing shape's fill, so its
            // geometry, name and stacking order stay as they were and no new shape is created.
            if (target != null && placement.ReplacePictureFill)
            {
                target.Fill.UserPicture(imagePath);
                SelectShapes(new object[] { target });
                result.Success = true;
                return result;
            }

            // Otherwise a new picture is added at the captured bounds, and ApplyPicturePlacement
            // then restores rotation, shape type and crop.
            dynamic picture = slide.Shapes.AddPicture(imagePath, msoFalse, msoTrue, placement.Left, placement.Top, placement.Width, placement.Height);
            ApplyPicturePlacement(picture, placement);
            if (target != null)
            {
                // The z-order position and name must be read before TryDeleteShape removes the
                // target.
                int? targetZ = TryGetZOrderPosition(target);
                string name = TryGetShapeName(target);
                // The picture is moved next to the target's stacking slot while the target still
                // exists, and only then is the target deleted.
                MoveShapeNearOriginalZOrder(picture, targetZ);
                TryDeleteShape(target);
                // If renaming fails, the picture keeps the name PowerPoint gave it on insertion.
                try { picture.Name = name; } catch { }
            }
            SelectShapes(new object[] { picture });
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Error = FriendlyComError(ex);
        }
        return result;
    }

    public PptBackgroundRemovalExportResult ExportSelectedShapesForBackgroundRemoval(string directory)
    {
        var result = new PptBackgroundRemovalExportResult();
        try
        {
            dynamic slide = GetActiveSlide();
            // Only loadable picture shapes are kept, so SelectedObjects counts pictures, not every
            // selected shape.
            var pictures = GetSelectedShapes().Where(shape => IsLoadablePictureShape(shape)).ToList();
            result.SelectedObjects = pictures.Count;
            // With no pictures or no active slide, nothing is written and the exported count stays
            // zero.
            if (pictures.Count == 0 || slide == null) return result;

            Directory.CreateDirectory(directory);
            var sources = new List<PptBackgroundRemovalSource>();
            var errors = new List<string>();
            // The millisecond timestamp plus the 1-based index gives each file in a batch its own
            // name, e.g. index 0 becomes the suffix -1.png.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            for (var index = 0; index < pictures.Count; index++)
            {
                dynamic shape = pictures[index];
                var path = Path.Combine(directory, $"background-removal-{stamp}-{index + 1}.png");
                string? error = null;
                // Bounds are read first. If that fails, the export is skipped by short-circuit and
                // error stays null, so the default unreadable-bounds message is recorded. The
                // slide-crop fallback receives the owning slide.
                if (!TryGetShapeBounds(shape, out double left, out double top, out double width, out double height) ||
                    !TryExportShapeAsPng(shape, path, out error, allowSlideCropFallback: true, owningSlide: slide))
                {
                    result.FailedObjects++;
                    errors.Add(TryGetShapeName(shape) + "：" + (error ?? "无法读取对象边界"));
                    continue;
                }

                // Each source records slide ID, shape ID, name, z-order and frame, enough to find
                // the original shape and its position later.
                sources.Add(new PptBackgroundRemovalSource
                {
                    FilePath = path,
                    SlideId = TryReadInt(() => Convert.ToInt32(slide.SlideID)),
                    ShapeId = TryReadInt(() => Convert.ToInt32(shape.Id)),
                    ShapeName = TryGetShapeName(shape),
                    ZOrderPosition = TryReadInt(() => Convert.ToInt32(shape.ZOrderPosition)),
                    Left = left,
                    Top = top,
                    Width = width,
                    Height = height
                });
            }

            result.Sources = sources;
            result.ExportedObjects = sources.Count;
            // Only the first three errors are joined. With no errors the result is an empty
            // string, not null.
            result.Error = string.Join("；", errors.Take(3));
        }
        catch (Exception ex)
        {
            result.Error = FriendlyComError(ex);
        }
        return result;
    }

    // PowerPoint's own Remove Background works on exactly one selected picture.
    public bool TryStartNativeBackgroundRemoval()
    {
        // Returns false without running the command unless exactly one loadable picture is
        // selected. It is also false when TryExecuteMso reports failure.
        var selected = GetSelectedShapes();
        return selected.Count == 1 && IsLoadablePictureShape(selected[0]) && TryExecuteMso("PictureBackgroundRemoval");
    }
}
