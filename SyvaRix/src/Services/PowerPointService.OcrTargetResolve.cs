/*
 * Classifies picture shapes and locates the shape an OCR target points to. TryResolveOcrTarget
 * checks the connection, finds the presentation by full name and name, looks up the slide by
 * SlideID and then the shape through FindShape. It sets a separate error message for each step
 * that fails.
 */
using System;
using DrawingImage = System.Drawing.Image;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private static bool IsDirectOriginalPictureShape(dynamic shape)
        {
            try
            {
                // A picture or linked-picture type is accepted first; otherwise a shape with a
                // picture fill also counts.
                if (Convert.ToInt32(shape.Type) is int type && (type == msoLinkedPicture || type == msoPicture))
                    return true;
            }
            catch { }
            try
            {
                // If reading the fill type throws, the shape is not treated as a picture.
                return Convert.ToInt32(shape.Fill.Type) == msoFillPicture;
            }
            catch { return false; }
        }
        private static bool IsOcrImageCandidate(dynamic shape) { return IsLoadablePictureShape(shape); }
        private bool TryResolveOcrTarget(PptOcrTarget target, out object slide, out object shape, out string error)
        {
            slide = null;
            shape = null;
            error = string.Empty;
            try
            {
                if (!Connect(false) || Application == null) { error = "未连接到 PowerPoint"; return false; }
                dynamic presentation = FindPresentation(target.PresentationFullName, target.PresentationName);
                if (presentation == null) { error = "原文稿已关闭"; return false; }
                // FindBySlideID throws for an unknown id, so it is this catch that reports a
                // missing slide.
                try { slide = presentation.Slides.FindBySlideID(target.SlideId); }
                catch { error = "原图片所在页面已不存在"; return false; }
                shape = FindShape((dynamic)slide, target.ShapeId, target.ShapeName);
                if ((dynamic)shape == null) { error = "原图片已不存在"; return false; }
                return true;
            }
            catch (Exception ex) { error = FriendlyComError(ex); return false; }
        }
    }
}
