/*
 * Puts a processed image back onto the slide that holds its source picture, keeping the original
 * and stacking the new picture just above it. The source is located by slide Id plus shape Id or
 * name, and each missing prerequisite returns its own error on the result.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public PptBackgroundRemovalInsertResult InsertBackgroundRemovalResult(PptBackgroundRemovalSource source, string imagePath)
    {
        var result = new PptBackgroundRemovalInsertResult();
        try
        {
            if (!File.Exists(imagePath))
            {
                result.Error = "处理后的图片不存在";
                return result;
            }

            if (!Connect(false))
            {
                result.Error = "未连接到 PowerPoint";
                return result;
            }

            var app = Application;
            if (app == null)
            {
                result.Error = "未连接到 PowerPoint";
                return result;
            }

            var presentation = app.ActivePresentation;
            if (presentation == null)
            {
                result.Error = "未找到活动文稿";
                return result;
            }

            dynamic slide;
            try
            {
                // FindBySlideID throws when the slide no longer exists, and that case is reported
                // as the page being gone.
                slide = presentation.Slides.FindBySlideID(source.SlideId);
            }
            catch
            {
                result.Error = "原图片所在页面已不存在";
                return result;
            }

            var original = FindShape(slide, source.ShapeId, source.ShapeName);
            if (original == null)
            {
                result.Error = "原图片已不存在";
                return result;
            }

            // The original's live z-order is preferred, and the recorded position is used only
            // when the original cannot report it.
            var zIndex = source.ZOrderPosition;
            try { zIndex = Convert.ToInt32(original.ZOrderPosition); } catch { }

            // The picture is not linked to the file and is saved with the document, so it does not
            // depend on imagePath afterwards. Width and height are at least 1 point.
            var inserted = slide.Shapes.AddPicture(imagePath, msoFalse, msoTrue, source.Left, source.Top, Math.Max(1, source.Width), Math.Max(1, source.Height));
            try { inserted.Name = UniqueShapeName(slide, "通用扣图"); } catch { }
            // zIndex + 1 targets the slot directly above the original and is never below 1.
            MoveShapeNearOriginalZOrder(inserted, Math.Max(1, zIndex + 1));
            // msoFalse replaces the current selection with the new picture.
            try { inserted.Select(msoFalse); } catch { }
            result.Success = true;
            result.InsertedName = TryGetShapeName(inserted);
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }
}
