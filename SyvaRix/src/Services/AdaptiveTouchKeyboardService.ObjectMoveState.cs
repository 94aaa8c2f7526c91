/*
 * Reads positions from objects accessed late-bound through dynamic, and maps an object's position
 * on a slide to fractions between 0 and 1. ReadObjectMoveScope builds a scope key from the
 * presentation key, the slide ID and the selection signature. CalculateObjectMoveState derives
 * each axis range and its normalized position, and Lerp maps a fraction back onto a range. Failed
 * reads fall back to an empty string, zero or a name built from the window handle.
 */
using Microsoft.Win32;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private static string ReadObjectMoveScope(
        object presentationObject,
        object windowObject,
        object rangeObject)
    {
        try
        {
            dynamic window = windowObject;
            var selectionSignature = ReadSelectionSignature(rangeObject);
            // Without a selection signature there is no scope, so callers get the same empty
            // result as on failure.
            if (string.IsNullOrEmpty(selectionSignature)) return string.Empty;

            var presentationKey = GetPresentationColorKey(presentationObject);
            return
                $"{presentationKey}|{Convert.ToInt32(window.View.Slide.SlideID)}|{selectionSignature}";
        }
        catch
        {
            // Any failure, such as a window with no slide view, also yields an empty string.
            return string.Empty;
        }
    }

    internal static AdaptiveTouchObjectMoveState CalculateObjectMoveState(
        double slideWidth,
        double slideHeight,
        double left,
        double top,
        double width,
        double height)
    {
        // Non-positive slide sizes fall back to the default canvas size.
        slideWidth = slideWidth > 0
            ? slideWidth
            : DefaultCanvasMetrics.Width;
        slideHeight = slideHeight > 0
            ? slideHeight
            : DefaultCanvasMetrics.Height;
        width = Math.Max(0, width);
        height = Math.Max(0, height);
        var horizontalFreedom = slideWidth - width;
        var verticalFreedom = slideHeight - height;
        // The range runs from 0 to the free space and is widened to include the current position.
        // Example: slide 960, width 200, left 1000 gives freedom 760 and range 0..1000, so X is 1.
        // An oversized width of 1200 gives range -240..0.
        var currentMinimumX = Math.Min(left, Math.Min(0, horizontalFreedom));
        var currentMaximumX = Math.Max(left, Math.Max(0, horizontalFreedom));
        var currentMinimumY = Math.Min(top, Math.Min(0, verticalFreedom));
        var currentMaximumY = Math.Max(top, Math.Max(0, verticalFreedom));
        return new AdaptiveTouchObjectMoveState(
            IsKnown: true,
            slideWidth,
            slideHeight,
            left,
            top,
            width,
            height,
            currentMinimumX,
            currentMaximumX,
            currentMinimumY,
            currentMaximumY,
            Normalize(left, currentMinimumX, currentMaximumX),
            Normalize(top, currentMinimumY, currentMaximumY));
    }

    private static double Normalize(
        double value,
        double minimum,
        double maximum)
    {
        // A span under .001 returns .5, which avoids dividing by zero.
        return Math.Abs(maximum - minimum) < .001
            ? .5
            : Math.Clamp((value - minimum) / (maximum - minimum), 0, 1);
    }

    private static double Lerp(double minimum, double maximum, double value)
    {
        // This is the inverse of Normalize: a value of .5 on 0..760 gives 380.
        return minimum + (maximum - minimum) * value;
    }

    private static long ReadWindowHandle(object windowObject)
    {
        dynamic window = windowObject;
        try
        {
            // A failed read returns 0, which means no handle.
            return Convert.ToInt64(window.HWND);
        }
        catch
        {
            return 0;
        }
    }

    private static string ReadPresentationKey(
        object presentationObject,
        long windowHandle)
    {
        dynamic presentation = presentationObject;
        try
        {
            // The full name is preferred. A blank or failed read falls through to the name with
            // the handle, then to the handle alone.
            var fullName = Convert.ToString(presentation.FullName);
            if (!string.IsNullOrWhiteSpace(fullName))
                return fullName;
        }
        catch
        {
        }

        try
        {
            var name = Convert.ToString(presentation.Name);
            if (!string.IsNullOrWhiteSpace(name))
                return $"{name}|{windowHandle}";
        }
        catch
        {
        }

        return $"window:{windowHandle}";
    }
}
