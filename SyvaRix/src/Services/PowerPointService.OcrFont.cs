/*
 * Applies an OCR placement's size, font names, boldness and colour to the fonts of both TextFrame
 * and TextFrame2. Each setting is guarded, so one failing property does not stop the rest.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ApplyOcrFont(dynamic textBox, PptOcrTextPlacement placement)
    {
        // Without a positive FontSize, the size comes from the box height: a height of 20 gives
        // 15.2, which is then passed through Clamp with bounds 5 and 96.
        var fontSize = Clamp(placement.FontSize > 0 ? placement.FontSize : placement.Height * 0.76, 5, 96);
        foreach (var font in new dynamic[] { textBox.TextFrame.TextRange.Font, textBox.TextFrame2.TextRange.Font })
        {
            try { font.Size = fontSize; } catch { }
            // Blank font names leave the existing face unchanged.
            try { if (!string.IsNullOrWhiteSpace(placement.LatinFont)) font.Name = placement.LatinFont; } catch { }
            try { if (!string.IsNullOrWhiteSpace(placement.EastAsianFont)) font.NameFarEast = placement.EastAsianFont; } catch { }
            try { font.Bold = placement.Bold ? msoTrue : msoFalse; } catch { }
            try { font.Color.RGB = placement.ColorRgb; } catch { }
        }
    }
}
