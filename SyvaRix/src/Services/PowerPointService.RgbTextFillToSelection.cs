/*
 * Adds an RGB text-fill call to the partial service by handing it to the text-color routine.
 */
using System.Drawing;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public ThemeFillResult ApplyRgbTextFillToSelection(Color color, float opacity)
    {
        // Color and opacity go to the text-color method as given, so both calls act alike.
        return ApplyRgbTextColorToSelection(color, opacity);
    }
}
