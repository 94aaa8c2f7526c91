/*
 * AddOcrTarget turns a slide and shape pair into a PptOcrTarget keyed by "slideId:shapeId".
 * GetSelectedSlidesForOcr gathers the slides in the window selection, without duplicate SlideIDs,
 * and falls back to the active slide when none could be read.
 */
using System.Collections;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void AddOcrTarget(
        ICollection<PptOcrTarget> targets,
        ISet<string> keys,
        string presentationFullName,
        string presentationName,
        dynamic slide,
        dynamic shape)
    {
        // Ids that cannot be read become 0 through TryReadInt, and that 0 goes into the key.
        var slideId = TryReadInt(() => Convert.ToInt32(slide.SlideID));
        var slideIndex = TryReadInt(() => Convert.ToInt32(slide.SlideIndex));
        var shapeId = TryReadInt(() => Convert.ToInt32(shape.Id));
        var shapeName = TryGetShapeName(shape);
        // The key uses invariant formatting; for example, slide 256 and shape 5 give "256:5".
        var key = slideId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + shapeId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // HashSet.Add returns false for a key it already holds, so duplicates are dropped here.
        if (!keys.Add(key))
        {
            return;
        }

        targets.Add(new PptOcrTarget
        {
            PresentationFullName = presentationFullName,
            PresentationName = presentationName,
            SlideId = slideId,
            SlideIndex = slideIndex,
            ShapeId = shapeId,
            ShapeName = shapeName,
            SourceKey = key
        });
    }

    private List<dynamic> GetSelectedSlidesForOcr()
    {
        var slides = new List<dynamic>();
        var seenSlideIds = new HashSet<int>();
        try
        {
            // A COM error, for example when the selection has no slide range, stops collection
            // early but keeps the slides already gathered.
            dynamic slideCollection = Application.ActiveWindow.Selection.SlideRange;
            var count = Convert.ToInt32(slideCollection.Count);
            for (var i = 1; i <= count; i++)
            {
                var slide = slideCollection.Item(i);
                var id = TryReadInt(() => Convert.ToInt32(slide.SlideID));
                // Slides whose SlideID was already seen, including repeated unreadable ids read as
                // 0, are added only once.
                if (seenSlideIds.Add(id))
                {
                    slides.Add(slide);
                }
            }
        }
        catch
        {
        }

        // An empty result falls back to the active slide, if there is one.
        if (slides.Count == 0)
        {
            dynamic active = GetActiveSlide();
            if (active != null)
            {
                slides.Add(active);
            }
        }

        return slides;
    }
}
