/*
 * Reads the active slide, and lowers the active window's zoom, returning the window handle, the
 * original zoom and the applied zoom.
 */
using System;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    // Returns the slide shown in the active window's view, or null when it cannot be read.
    public dynamic? GetActiveSlide()
    {
        try
        {
            if (!Connect(false)) return null;
            return Application.ActiveWindow.View.Slide;
        }
        catch
        {
            return null;
        }
    }
    public bool TryApplyTemporaryViewZoom(
        double factor,
        out int windowHandle,
        out int originalZoom,
        out int appliedZoom)
    {
        windowHandle = 0;
        originalZoom = 0;
        appliedZoom = 0;

        try
        {
            if (!Connect(false)) return false;

            dynamic window = Application.ActiveWindow;
            if (window == null) return false;

            windowHandle = Convert.ToInt32(window.HWND);
            originalZoom = Convert.ToInt32(window.View.Zoom);
            if (originalZoom <= 0) return false;

            // The factor is limited to 0.1–1.0, so it never raises the zoom, and the result is
            // kept within 10–400. For example, zoom 80 with factor 0.5 gives 40. Zoom 80 with
            // factor 0.05 is treated as factor 0.1, giving 8, which is then raised to 10.
            appliedZoom = Clamp(
                (int)Math.Round(originalZoom * Clamp(factor, 0.1, 1.0), MidpointRounding.AwayFromZero),
                10,
                400);
            // Forces a visible reduction: with factor 1.0 and zoom 80 the computed value is 80, so
            // 79 is used. When the zoom is 10 or lower, no reduction is forced.
            if (appliedZoom >= originalZoom && originalZoom > 10)
            {
                appliedZoom = originalZoom - 1;
            }

            window.View.Zoom = appliedZoom;
            return true;
        }
        catch
        {
            // The outputs are reset so that a partial read does not report a handle or zoom that
            // was never applied.
            windowHandle = 0;
            originalZoom = 0;
            appliedZoom = 0;
            return false;
        }
    }

}
