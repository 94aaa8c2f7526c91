using SyvaRix.Models;
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool TryApplyThemeColorToTextSelection(dynamic selection, int themeColor, bool cycleBrightness, float? explicitBrightness = null)
    {
        try
        {
            dynamic range = selection.TextRange;
            dynamic fillCarrier = range.Font.Color;
            dynamic currentBrightness = ReadColorBrightness(fillCarrier);
            dynamic nextBrightness = ResolveThemeBrightness(cycleBrightness, currentBrightness, explicitBrightness);
            fillCarrier.ObjectThemeColor = themeColor;
            fillCarrier.Brightness = nextBrightness;
            return true;
        }
        catch
        {
            // Some shapes/text frames throw on TextRange; fall through to TextRange2.
        }

        try
        {
            dynamic textRange2 = selection.TextRange2;
            dynamic fillCarrier = textRange2.Font.Fill.ForeColor;
            dynamic currentBrightness = ReadColorBrightness(fillCarrier);
            dynamic nextBrightness = ResolveThemeBrightness(cycleBrightness, currentBrightness, explicitBrightness);
            fillCarrier.ObjectThemeColor = themeColor;
            fillCarrier.Brightness = nextBrightness;
            return true;
        }
        catch
        {
            // no usable text range
        }

        return false;
    }

    private static bool TryApplyThemeColorToLine(dynamic shape, int themeColor, bool cycleBrightness, float? explicitBrightness = null)
    {
        try
        {
            shape.Line.Visible = -1;
            dynamic fillCarrier = shape.Line.ForeColor;
            dynamic currentBrightness = ReadColorBrightness(fillCarrier);
            dynamic nextBrightness = ResolveThemeBrightness(cycleBrightness, currentBrightness, explicitBrightness);
            fillCarrier.ObjectThemeColor = themeColor;
            fillCarrier.Brightness = nextBrightness;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
