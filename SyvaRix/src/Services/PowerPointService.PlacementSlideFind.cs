/*
 * Looks up the slide a picture placement refers to: first an open presentation, then a slide in
 * it, returning null when nothing matches or a call throws.
 */
using System.Windows.Forms;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private object? FindSlideForPlacement(PptPicturePlacement placement)
    {
        // Application is only used after Connect(false) returns true.
        if (!Connect(false)) return null;
        try
        {
            dynamic? presentation = null;
            dynamic presentations = Application!.Presentations;
            int count = Convert.ToInt32(presentations.Count);
            // PowerPoint collections start at 1, so the loop includes Count.
            for (int i = 1; i <= count; i++)
            {
                dynamic p = presentations.Item(i);
                string full = string.Empty;
                string name = string.Empty;
                try { full = Convert.ToString(p.FullName) ?? string.Empty; } catch { }
                try { name = Convert.ToString(p.Name) ?? string.Empty; } catch { }
                // The full path is compared when one is stored; the short name only when the full
                // path is blank.
                if ((!string.IsNullOrWhiteSpace(placement.PresentationFullName) && string.Equals(full, placement.PresentationFullName, StringComparison.OrdinalIgnoreCase)) ||
                    (string.IsNullOrWhiteSpace(placement.PresentationFullName) && !string.IsNullOrWhiteSpace(placement.PresentationName) && string.Equals(name, placement.PresentationName, StringComparison.OrdinalIgnoreCase)))
                {
                    presentation = p;
                    break;
                }
            }
            // The active presentation is used only when the placement names no presentation.
            if (presentation == null && string.IsNullOrWhiteSpace(placement.PresentationFullName) && string.IsNullOrWhiteSpace(placement.PresentationName))
                presentation = Application!.ActivePresentation;
            if (presentation == null) return null;
            dynamic slides = presentation.Slides;
            int slideCount = Convert.ToInt32(slides.Count);
            for (int i = 1; i <= slideCount; i++)
            {
                dynamic slide = slides.Item(i);
                // A positive SlideId wins; otherwise position counts, so SlideId 0 with SlideIndex
                // 3 matches the third slide.
                bool match = (placement.SlideId > 0 && Convert.ToInt32(slide.SlideID) == placement.SlideId) || (placement.SlideId <= 0 && placement.SlideIndex == i);
                if (match) return slide;
            }
        }
        catch { }
        // Reached when no slide matched or a call threw.
        return null;
    }
}
