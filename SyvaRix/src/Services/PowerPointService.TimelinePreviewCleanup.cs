/*
 * Removes a temporary animation timeline preview slide. It stops any pending cleanup timer, takes
 * and clears the stored preview state, then deletes the preview slide. If that slide was on
 * screen, the view first returns to the source slide, and the source shapes can be reselected
 * afterwards; errors during removal are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.IO.Compression;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void CleanupAnimationTimelineEffectPreview(bool restoreSourceSelection)
    {
        dynamic app = Application;
        var timer = _animationTimelinePreviewCleanupTimer;
        // The field is cleared before disposal, so a repeated call finds no timer.
        _animationTimelinePreviewCleanupTimer = null;
        if (timer is not null)
        {
            timer.Stop();
            timer.Dispose();
        }

        var previewPresentation = _animationTimelinePreviewPresentation;
        var previewSlide = _animationTimelinePreviewSlide;
        var previewSlideId = _animationTimelinePreviewSlideId;
        var sourceSlideId = _animationTimelinePreviewSourceSlideId;
        var sourceSelection = _animationTimelinePreviewSourceSelectionIds;
        // State is reset before any slide work, so it stays cleared even if a later step returns
        // early or throws.
        _animationTimelinePreviewPresentation = null;
        _animationTimelinePreviewSlide = null;
        _animationTimelinePreviewSlideId = 0;
        _animationTimelinePreviewSourceSlideId = 0;
        _animationTimelinePreviewSourceSelectionIds = new List<int>();

        // With no presentation, or with neither a slide reference nor a positive id, there is no
        // preview slide to locate.
        if (previewPresentation is null || previewSlide is null && previewSlideId <= 0)
        {
            return;
        }

        try
        {
            dynamic presentation = previewPresentation;
            dynamic previewSlideLive = previewSlide is null
                ? FindAnimationTimelineSlideById(presentation, previewSlideId)
                : previewSlide;
            dynamic sourceSlide = FindAnimationTimelineSlideById(presentation, sourceSlideId);
            if (previewSlideLive is null)
            {
                return;
            }

            bool wasCurrentPreview = false;
            try
            {
                // If reading the active view fails, this stays false and both navigation and
                // reselection are skipped.
                wasCurrentPreview = ReadIntProperty(app.ActiveWindow.View.Slide, "SlideID", 0) == previewSlideId;
            }
            catch { }

            if (wasCurrentPreview && sourceSlide is not null)
            {
                dynamic view = app.ActiveWindow.View;
                view.GotoSlide(Convert.ToInt32(sourceSlide.SlideIndex, CultureInfo.InvariantCulture));
            }

            previewSlideLive.Delete();

            // Reselection runs only when the deleted preview was the visible slide.
            if (restoreSourceSelection && wasCurrentPreview && sourceSlide is not null && sourceSelection.Count > 0)
            {
                ReselectAnimationTimelineShapes(sourceSlide, sourceSelection);
            }
        }
        catch
        {
        }
    }
}
