/*
 * Picks a design to serve as the theme reference, trying three sources in turn: the current slide
 * of the active window, then the first slide in the given collection, then the presentation's
 * first design. Any exception in one step just moves on to the next, and null comes back if all
 * three fail. Intermediate COM objects are released in finally blocks, but the returned Design is
 * not released here.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private object? GetThemeReferenceDesign(dynamic presentation, dynamic slides, bool preferActiveSlide)
    {
        if (preferActiveSlide)
        {
            dynamic? activeSlide = null;
            dynamic? window = null;
            dynamic? view = null;
            try
            {
                // If ActiveWindow, View or Slide cannot be read, the empty catch turns that into a
                // fall-through to the first-slide attempt.
                window = Application.ActiveWindow;
                view = window.View;
                activeSlide = view.Slide;
                if (activeSlide != null)
                {
                    return activeSlide.Design;
                }
            }
            catch
            {
            }
            finally
            {
                ReleaseComReference(activeSlide);
                ReleaseComReference(view);
                ReleaseComReference(window);
            }
        }

        dynamic? sampleSlide = null;
        try
        {
            // Slides is 1-based, so Item(1) is the first slide; the Count check avoids asking an
            // empty collection for an item.
            if (slides != null && Convert.ToInt32(slides.Count) > 0)
            {
                sampleSlide = slides.Item(1);
                return sampleSlide.Design;
            }
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(sampleSlide);
        }

        dynamic? presentationDesigns = null;
        try
        {
            presentationDesigns = presentation.Designs;
            // An empty Designs collection yields null rather than an exception.
            return Convert.ToInt32(presentationDesigns.Count) > 0 ? presentationDesigns.Item(1) : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            ReleaseComReference(presentationDesigns);
        }
    }
}
