/*
 * Deletes leftover preview slides, meaning slides tagged with a source slide id. The preview slide
 * currently tracked is kept. The sweep runs once per presentation key unless forced. If the active
 * slide is a leftover preview, the window first moves to its source slide. Every error is
 * swallowed and simply ends the sweep.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void CleanupStaleAnimationTimelinePreviewSlides(bool force)
    {
        var sourceSlideId = 0;
        try
        {
            dynamic? app = Application;
            if (app == null)
            {
                return;
            }

            dynamic? presentation = app.ActivePresentation;
            if (presentation == null)
            {
                return;
            }

            // The key is the presentation's FullName, or its Name when FullName is blank.
            var presentationPath = ReadStringProperty(presentation, "FullName", string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(presentationPath))
            {
                presentationPath = ReadStringProperty(presentation, "Name", string.Empty).Trim();
            }

            // A matching key skips the sweep; the match ignores case. An empty key never causes a
            // skip.
            if (!force
                && presentationPath.Length > 0
                && string.Equals(presentationPath, _animationTimelineStaleCleanupPresentationKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The key is stored before sweeping, so a sweep that fails part way is not repeated
            // unless forced.
            if (!string.IsNullOrWhiteSpace(presentationPath))
            {
                _animationTimelineStaleCleanupPresentationKey = presentationPath;
            }

            var previewSlideId = _animationTimelinePreviewSlideId;
            var currentSlideId = 0;
            try
            {
                currentSlideId = ReadIntProperty(app.ActiveWindow.View.Slide, "SlideID", 0);
            }
            catch
            {
            }

            // Slides are walked from last to first, so deleting one does not shift the indexes of
            // slides still to be visited.
            for (var index = Convert.ToInt32(presentation.Slides.Count, System.Globalization.CultureInfo.InvariantCulture); index >= 1; index--)
            {
                var candidate = presentation.Slides.Item(index);
                var candidateId = ReadIntProperty(candidate, "SlideID", 0);
                if (candidateId <= 0 || candidateId == previewSlideId)
                {
                    continue;
                }

                // Slides without a valid source tag are never deleted.
                if (!TryReadAnimationTimelinePreviewSourceSlideId(candidate, out sourceSlideId))
                {
                    continue;
                }

                // A leftover preview that is on screen is left only after moving to its source
                // slide. If the source slide is gone, the preview is kept.
                if (candidateId == currentSlideId)
                {
                    var sourceSlide = FindAnimationTimelineSlideById(presentation, sourceSlideId);
                    if (sourceSlide == null)
                    {
                        continue;
                    }

                    app.ActiveWindow.View.GotoSlide(Convert.ToInt32(sourceSlide.SlideIndex, System.Globalization.CultureInfo.InvariantCulture));
                    // After the move, the source slide is the one on screen.
                    currentSlideId = sourceSlideId;
                }

                candidate.Delete();
            }
        }
        catch
        {
        }
    }
}
