/*
 * Colours the selected text from a dynamic selection, first through TextRange2's font fill with
 * transparency, else through TextRange's font colour, returning false only when both fail.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool TryApplyRgbColorToTextSelection(dynamic selection, int rgb, float transparency)
    {
        try
        {
            var fill = selection.TextRange2.Font.Fill;
            try
            {
                fill.Solid();
            }
            catch
            {
            }

            fill.ForeColor.RGB = rgb;
            // A rejected transparency still counts as success.
            try { fill.Transparency = transparency; } catch { }
            return true;
        }
        catch
        {
        }

        try
        {
            // This path sets no transparency.
            selection.TextRange.Font.Color.RGB = rgb;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
