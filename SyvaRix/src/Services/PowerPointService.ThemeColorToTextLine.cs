/*
 * Sets a theme colour and brightness on a text selection or on a shape outline. The current
 * brightness is read first, so a cycle continues from the existing tone. Both methods return false
 * instead of throwing.
 */
using SyvaRix.Models;
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool TryApplyThemeColorToTextSelection(dynamic selection, int themeColor, bool cycleBrightness, float? explicitBrightness = null)
    {
        try
        {
            dynamic range = selection.TextRange;
            dynamic color = range.Font.Color;
            dynamic currentBrightness = ReadColorBrightness(color);
            dynamic nextBrightness = ResolveThemeBrightness(cycleBrightness, currentBrightness, explicitBrightness);
            color.ObjectThemeColor = themeColor;
            color.Brightness = nextBrightness;
            return true;
        }
        catch
        {
            // Some shapes/text frames throw on TextRange; fall through to TextRange2.
        }

        try
        {
            // The second attempt goes through TextRange2, whose font colour sits under
            // Fill.ForeColor.
            dynamic textRange2 = selection.TextRange2;
            dynamic color = textRange2.Font.Fill.ForeColor;
            dynamic currentBrightness = ReadColorBrightness(color);
            dynamic nextBrightness = ResolveThemeBrightness(cycleBrightness, currentBrightness, explicitBrightness);
            color.ObjectThemeColor = themeColor;
            color.Brightness = nextBrightness;
            return true;
        }
        catch
        {
            // no usable text range
        }

        // Both text APIs failed, so the caller counts the selection as failed.
        return false;
    }

    private static bool TryApplyThemeColorToLine(dynamic shape, int themeColor, bool cycleBrightness, float? explicitBrightness = null)
    {
        try
        {
            // The outline is made visible first; otherwise a hidden line would take the colour
            // without showing it.
            shape.Line.Visible = msoTrue;
            dynamic color = shape.Line.ForeColor;
            dynamic currentBrightness = ReadColorBrightness(color);
            dynamic nextBrightness = ResolveThemeBrightness(cycleBrightness, currentBrightness, explicitBrightness);
            color.ObjectThemeColor = themeColor;
            color.Brightness = nextBrightness;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
