namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ApplyOcrFont(dynamic textBox, PptOcrTextPlacement placement)
    {
        var fontSize = Clamp(placement.FontSize > 0 ? placement.FontSize : placement.Height * 0.76, 5, 96);
        foreach (var textObject in new dynamic[] { textBox.TextFrame.TextRange.Font, textBox.TextFrame2.TextRange.Font })
        {
            try { textObject.Size = fontSize; } catch { }
            try { if (!string.IsNullOrWhiteSpace(placement.LatinFont)) textObject.Name = placement.LatinFont; } catch { }
            try { if (!string.IsNullOrWhiteSpace(placement.EastAsianFont)) textObject.NameFarEast = placement.EastAsianFont; } catch { }
            try { textObject.Bold = placement.Bold ? -1 : 0; } catch { }
            try { textObject.Color.RGB = placement.ColorRgb; } catch { }
        }
    }
}
