/*
 * Gathers distinct gradient fills used across the active presentation. It walks the slides in
 * order and hands each slide's shapes to CollectUsedGradientsFromShapes, which shares the result
 * list, the seen-key set used to drop duplicates, and the limit. COM references for the
 * presentation, the slides collection, each slide and its shapes are released in finally blocks.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public IReadOnlyList<GradientFillDefinition> GetPresentationUsedGradients(int limit = 8)
    {
        // The limit is clamped to 1 to 16, e.g. 0 becomes 1 and 40 becomes 16.
        var safeLimit = Math.Max(1, Math.Min(16, limit));
        var result = new List<GradientFillDefinition>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // The connection is not created when missing, and without one an empty list is returned.
        if (!Connect(createIfMissing: false))
        {
            return result;
        }

        dynamic? presentation = null;
        dynamic? slides = null;
        try
        {
            presentation = Application.ActivePresentation;
            slides = presentation.Slides;
            var slideCount = Convert.ToInt32(slides.Count);
            for (var slideIndex = 1; slideIndex <= slideCount; slideIndex++)
            {
                dynamic? slide = null;
                dynamic? shapes = null;
                try
                {
                    // A slide that fails to read is skipped and scanning moves on to the next one.
                    slide = slides.Item(slideIndex);
                    shapes = slide.Shapes;
                    CollectUsedGradientsFromShapes(shapes, result, seen, safeLimit);
                }
                catch
                {
                }
                finally
                {
                    ReleaseComReference(shapes);
                    ReleaseComReference(slide);
                }

                // Scanning stops once the list reaches the limit.
                if (result.Count >= safeLimit)
                {
                    break;
                }
            }
        }
        catch
        {
        }
        finally
        {
            // If an outer read fails, e.g. for the active presentation, whatever was collected so
            // far is still returned.
            ReleaseComReference(slides);
            ReleaseComReference(presentation);
        }

        return result;
    }
}
