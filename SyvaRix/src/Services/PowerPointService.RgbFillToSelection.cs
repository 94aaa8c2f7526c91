/*
 * Applies one colour to the current selection. In context-aware mode a text selection gets the
 * colour on its text; otherwise every selected shape is passed to ApplyRgbColorToShape.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public ThemeFillResult ApplyRgbColorToSelection(System.Drawing.Color color, float opacity, bool contextAware = true)
    {
        var result = new ThemeFillResult { SlotKey = "custom" };
        // Packs red into the low byte as R | G<<8 | B<<16. Pure red (255,0,0) becomes 0x0000FF,
        // and pure blue becomes 0xFF0000.
        var rgb = color.R | color.G << 8 | color.B << 16;
        // Opacity is clamped to 0 to 1 and inverted into transparency, e.g. opacity 0.8 gives 0.2.
        var transparency = 1f - Clamp(opacity, 0f, 1f);

        try
        {
            if (!Connect(false)) return result;
            var selection = Application.ActiveWindow.Selection;
            if (contextAware && System.Convert.ToInt32(selection.Type) == ppSelectionText)
            {
                result.SelectedObjects = 1;
                if (TryApplyRgbColorToTextSelection(selection, rgb, transparency))
                {
                    result.UpdatedObjects = 1;
                    result.TextObjects = 1;
                }
                else
                {
                    result.FailedObjects = 1;
                }
                return result;
            }
        }
        catch
        {
            // If the selection cannot be read, the result is returned without touching any shapes.
            return result;
        }

        // Reached for non-text selections, or when context-aware mode is off.
        var shapes = GetSelectedShapes();
        result.SelectedObjects = shapes.Count;
        foreach (var shape in shapes) ApplyRgbColorToShape(shape, rgb, transparency, contextAware, result);
        return result;
    }
}
