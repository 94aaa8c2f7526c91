/*
 * Replaces exact RGB matches in one shape's visible fill, visible line and text, and returns true
 * if any part changed. Each part has its own try, so one part that cannot be read does not block
 * the others, and |= keeps a change from an earlier part.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool ReplaceExactRgbInShape(dynamic shape, IReadOnlyDictionary<int, int> replacements)
    {
        var changed = false;

        try
        {
            // Visible reads as 0 for a hidden fill, and hidden parts are left alone.
            if (Convert.ToInt32(shape.Fill.Visible) != 0)
            {
                changed |= ReplaceExactRgbInColor(shape.Fill.ForeColor, replacements);
            }
        }
        catch
        {
            // 不支持/不可访问就保留原样，不影响转换结果。
        }

        try
        {
            if (Convert.ToInt32(shape.Line.Visible) != 0)
            {
                changed |= ReplaceExactRgbInColor(shape.Line.ForeColor, replacements);
            }
        }
        catch
        {
        }

        try
        {
            // Text is only processed when the shape has a text frame and that frame contains text.
            if (Convert.ToInt32(shape.HasTextFrame) != 0 && Convert.ToInt32(shape.TextFrame.HasText) != 0)
            {
                changed |= ReplaceExactRgbInTextRange(shape.TextFrame.TextRange, replacements);
            }
        }
        catch
        {
        }

        return changed;
    }
}
