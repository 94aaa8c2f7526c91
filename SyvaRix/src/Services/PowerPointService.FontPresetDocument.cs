/*
 * Applies the two given fonts to each shape, on every slide of the active PowerPoint presentation
 * or on the active slide only, through late-bound dynamic COM calls. Both entry points pass one
 * FontApplyResult down to ApplyFontToShape, and exceptions raise FailedObjects instead of
 * propagating, so a result is always returned.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public FontApplyResult ApplyFontPresetToDocument(string zhFont, string enFont, ISet<string> protectedFonts)
    {
        var result = new FontApplyResult();
        try
        {
            // A failed connection returns the empty result without counting a failure.
            if (!Connect(false)) return result;
            dynamic slides = Application.ActivePresentation.Slides;
            // PowerPoint collections are 1-based, so the loop runs from 1 through Count inclusive.
            for (int slideIndex = 1; slideIndex <= slides.Count; slideIndex++)
                ApplyFontToShapes(slides.Item(slideIndex).Shapes, zhFont, enFont, protectedFonts, result);
        }
        catch
        {
            // An exception stops the remaining slides and adds one failure to what was already
            // tallied.
            result.FailedObjects++;
        }
        return result;
    }

    public FontApplyResult ApplyFontPresetToCurrentSlide(string zhFont, string enFont, ISet<string> protectedFonts)
    {
        var result = new FontApplyResult();
        try
        {
            dynamic slide = GetActiveSlide();
            // No active slide yields an empty result, not a failure.
            if (slide == null) return result;
            ApplyFontToShapes(slide.Shapes, zhFont, enFont, protectedFonts, result);
        }
        catch
        {
            result.FailedObjects++;
        }
        return result;
    }

    private void ApplyFontToShapes(dynamic shapes, string zhFont, string enFont, ISet<string> protectedFonts, FontApplyResult result)
    {
        try
        {
            for (int index = 1; index <= shapes.Count; index++)
                ApplyFontToShape(shapes.Item(index), zhFont, enFont, protectedFonts, result);
        }
        catch
        {
            // A failure while enumerating counts once and skips the rest of this shape collection.
            result.FailedObjects++;
        }
    }
}
