/*
 * Measuring helpers for text splitting: they read a text range's font size, with a fallback, and
 * its bounding box.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    static double GetFontSize(dynamic textRange, double fallback)
    {
        if (textRange == null) return fallback;
        try
        {
            var size = Convert.ToDouble(textRange.Font.Size);
            // A zero, negative, null or unreadable size gives the fallback, which lets calls be
            // nested, as GetSplitTextBoxBounds does.
            return size > 0 ? size : fallback;
        }
        catch { return fallback; }
    }

    static bool TryGetTextRangeBounds(dynamic textRange, out double left, out double top, out double width, out double height)
    {
        left = top = width = height = 0;
        if (textRange == null) return false;
        try
        {
            left = Convert.ToDouble(textRange.BoundLeft);
            top = Convert.ToDouble(textRange.BoundTop);
            width = Convert.ToDouble(textRange.BoundWidth);
            height = Convert.ToDouble(textRange.BoundHeight);
            // Bounds of 0.01 points or less count as unavailable, so callers use their computed
            // layout instead.
            return width > 0.01 && height > 0.01;
        }
        catch { return false; }
    }
}
