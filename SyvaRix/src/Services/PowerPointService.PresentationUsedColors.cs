/*
 * Ranks the colors used across the active presentation by how often they occur and returns the
 * most frequent ones. Each slide's shapes go to CollectUsedColorsFromShapes, which fills one
 * shared dictionary and advances one shared order counter, and every COM reference is released in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public IReadOnlyList<int> GetPresentationUsedColors(int limit = 48)
    {
        // Clamps the limit to 1..96, so 0 becomes 1 and 200 becomes 96.
        var normalizedLimit = Math.Max(1, Math.Min(limit, 96));
        // Maps each color to its occurrence count and the order value when first recorded, which
        // breaks ties.
        var colors = new Dictionary<int, (int Count, int FirstSeen)>();
        if (!Connect(false))
        {
            return Array.Empty<int>();
        }

        dynamic? pres = null;
        dynamic? slides = null;
        int order = 0;
        try
        {
            pres = Application.ActivePresentation;
            slides = pres.Slides;
            var slideCount = Convert.ToInt32(slides.Count);
            for (var slideIndex = 1; slideIndex <= slideCount; slideIndex++)
            {
                dynamic? slide = null;
                dynamic? shapes = null;
                // An error on one slide is swallowed so later slides are still scanned.
                try
                {
                    slide = slides.Item(slideIndex);
                    shapes = slide.Shapes;
                    CollectUsedColorsFromShapes(shapes, colors, ref order);
                }
                catch
                {
                }
                finally
                {
                    ReleaseComReference(shapes);
                    ReleaseComReference(slide);
                }
            }
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(slides);
            ReleaseComReference(pres);
        }

        // Most frequent first; equal counts keep first-seen order, and colors collected before any
        // error are still returned.
        return colors
            .OrderByDescending(item => item.Value.Count)
            .ThenBy(item => item.Value.FirstSeen)
            .Take(normalizedLimit)
            .Select(item => item.Key)
            .ToArray();
    }
}
