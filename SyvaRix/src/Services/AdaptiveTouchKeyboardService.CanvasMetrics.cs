/*
 * Resolves a presentation's slide width and height, reusing the last result when the window handle
 * matches, or the presentation key matches for a zero handle. Otherwise it reads page setup and
 * caches the result per key.
 */
using System;
using System.Collections.Generic;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private CanvasMetrics GetCanvasMetrics(object presentationObject, object windowObject)
    {
        dynamic presentation = presentationObject;
        long windowHandle = ReadWindowHandle(windowObject);
        if (windowHandle != 0L && windowHandle == _activeWindowHandle && _activeCanvasMetrics is not null)
        {
            return _activeCanvasMetrics;
        }

        string key = ReadPresentationKey(presentationObject, windowHandle);
        if (windowHandle == 0L && string.Equals(key, _activeCanvasKey, StringComparison.OrdinalIgnoreCase) && _activeCanvasMetrics is not null)
        {
            return _activeCanvasMetrics;
        }

        CanvasMetrics resolved;
        try
        {
            var slideWidth = Convert.ToDouble(presentation.PageSetup.SlideWidth);
            var slideHeight = Convert.ToDouble(presentation.PageSetup.SlideHeight);
            // A zero or negative dimension gives DefaultCanvasMetrics.
            resolved = slideWidth > 0d && slideHeight > 0d
                ? new CanvasMetrics(slideWidth, slideHeight)
                : DefaultCanvasMetrics;
        }
        catch
        {
            // If page setup can't be read, metrics cached earlier for this key are used before the
            // default.
            resolved = _canvasMetricsByPresentation.GetValueOrDefault(key) ?? DefaultCanvasMetrics;
        }

        _canvasMetricsByPresentation[key] = resolved;
        // Past 24 entries the whole cache is emptied and only the current key is re-added.
        if (_canvasMetricsByPresentation.Count > 24)
        {
            _canvasMetricsByPresentation.Clear();
            _canvasMetricsByPresentation[key] = resolved;
        }

        // These fields feed the early returns at the top of the next call.
        _activeCanvasKey = key;
        _activeWindowHandle = windowHandle;
        _activeCanvasMetrics = resolved;
        return resolved;
    }
}
