/*
 * Reads properties of the current selection from late-bound (dynamic) objects into an
 * AdaptiveTouchObjectProperties record. It also lists the theme colour slots and the tone steps.
 * Each single property read goes through a guard: TryRead turns a failing read into null, ReadHex
 * turns one into an empty string, and each numeric read passes TryReadDouble a fallback value.
 * This way one missing member does not stop the rest of the capture. ReadFillProperties serves
 * both the shape fill and the text fill.
 */
namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string ActivateLaserPointer() => ActivatePresentationInk("^l", "已切换激光笔");

    private string ActivatePresentationPointer() => ActivatePresentationInk("^a", "已恢复箭头指针");

    /// <summary>
    /// Counts lines through the range's Lines() collection. Any failure, including an object
    /// without that member, reads as 0 lines.
    /// </summary>
    private static int ReadTextRangeLineCount(dynamic textRange)
    {
        try
        {
            return Convert.ToInt32(textRange.Lines().Count);
        }
        catch
        {
            return 0;
        }
    }

    // The first selected shape's fill, line and shadow, and the selected text's (or the shape's) text format.
    private static AdaptiveTouchObjectProperties CaptureObjectProperties(dynamic selection, int type)
    {
        dynamic? shape = null;
        dynamic? text = null;
        // Only the first shape of a multi-shape selection is read. If the read throws, shape stays
        // null.
        try { shape = selection.ShapeRange.Item(1); } catch { }
        // For a text selection, the selected text range is used. Otherwise the shape's whole text
        // range is used, but only when its HasText is non-zero. With no shape, text stays null.
        try { text = type == SelectionText ? selection.TextRange2 : shape?.TextFrame2.HasText != 0 ? shape?.TextFrame2.TextRange : null; } catch { }
        // With neither a shape nor text there is nothing to capture, and the caller gets null.
        if (shape is null && text is null) return null;

        // The lambdas dereference shape or text with !. When either is null, the read throws
        // inside TryRead and that fill reads as "none".
        var fill = ReadFillProperties(() => shape!.Fill);
        var textFill = ReadFillProperties(() => text!.Font.Fill);
        dynamic? line = TryRead(() => shape!.Line);
        // The line counts as enabled only when it exists and its Visible reads as a non-zero
        // number.
        bool lineEnabled = line is not null && TryReadDouble(() => Convert.ToDouble(line.Visible), 0) != 0;
        dynamic? shadow = TryRead(() => shape!.Shadow);
        // The shadow offsets are used only to derive the angle and distance passed below.
        double offsetX = TryReadDouble(() => Convert.ToDouble(shadow!.OffsetX), 0);
        double offsetY = TryReadDouble(() => Convert.ToDouble(shadow!.OffsetY), 0);
        dynamic? font = TryRead(() => text!.Font);
        dynamic? paragraph = TryRead(() => text!.ParagraphFormat);
        // Available reports only whether a shape was found; a text-only capture still fills the
        // text fields. The shadow angle is atan2(offsetY, offsetX) in degrees, and the distance is
        // the offset's length. Offsets 3 and 4 give about 53.13° and 5; offsets 0 and 0 give 0°
        // and 0.
        return new AdaptiveTouchObjectProperties(
            Available: shape is not null,
            fill.Type,
            fill.ColorHex,
            fill.Transparency,
            fill.GradientType,
            fill.GradientAngle,
            fill.Stops,
            lineEnabled,
            ReadHex(() => line!.ForeColor.RGB),
            TryReadDouble(() => Convert.ToDouble(line!.Transparency), 0),
            TryReadDouble(() => Convert.ToDouble(line!.Weight), 0),
            (int)TryReadDouble(() => Convert.ToDouble(line!.DashStyle), 1),
            (int)TryReadDouble(() => Convert.ToDouble(line!.BeginArrowheadStyle), 1),
            (int)TryReadDouble(() => Convert.ToDouble(line!.EndArrowheadStyle), 1),
            TryReadDouble(() => Convert.ToDouble(shadow!.Visible), 0) != 0,
            ReadHex(() => shadow!.ForeColor.RGB),
            TryReadDouble(() => Convert.ToDouble(shadow!.Transparency), 0),
            TryReadDouble(() => Convert.ToDouble(shadow!.Size), 100),
            TryReadDouble(() => Convert.ToDouble(shadow!.Blur), 0),
            Math.Atan2(offsetY, offsetX) * 180 / Math.PI,
            Math.Sqrt(offsetX * offsetX + offsetY * offsetY),
            text is not null,
            textFill.Type,
            textFill.ColorHex,
            textFill.GradientType,
            textFill.GradientAngle,
            textFill.Stops,
            ReadHex(() => font!.Fill.ForeColor.RGB),
            Convert.ToString(TryRead(() => font!.Name)) ?? string.Empty,
            TryReadDouble(() => Convert.ToDouble(font!.Size), 0),
            TryReadDouble(() => Convert.ToDouble(paragraph!.SpaceWithin), 1),
            TryReadDouble(() => Convert.ToDouble(font!.Spacing), 0),
            TryReadDouble(() => Convert.ToDouble(paragraph!.SpaceBefore), 0),
            TryReadDouble(() => Convert.ToDouble(paragraph!.SpaceAfter), 0),
            (int)TryReadDouble(() => Convert.ToDouble(shape!.ZOrderPosition), 0),
            (int)TryReadDouble(() => Convert.ToDouble(shape!.Parent.Shapes.Count), 0),
            TryReadDouble(() => Convert.ToDouble(font!.Bold), 0) != 0,
            (int)TryReadDouble(() => Convert.ToDouble(paragraph!.Alignment), 1));
    }

    // Fill type "none", "solid" or "gradient"; a gradient's style 5..7 reads as radial.
    private static (string Type, string ColorHex, double Transparency, string GradientType, double GradientAngle, IReadOnlyList<AdaptiveTouchGradientStop> Stops)
        ReadFillProperties(Func<object> readFill)
    {
        dynamic? fill = TryRead(readFill);
        // A missing fill, or one whose Visible reads 0, comes back as "none" with a linear 90°
        // default and no stops, so the tuple is always complete.
        if (fill is null || TryReadDouble(() => Convert.ToDouble(fill.Visible), 0) == 0)
            return ("none", string.Empty, 0, "linear", 90, Array.Empty<AdaptiveTouchGradientStop>());

        var stops = new List<AdaptiveTouchGradientStop>();
        // A Type of 3 is the only value treated as a gradient. Any other visible fill is solid,
        // and a failed read of Type falls back to 1, which also means solid.
        bool gradient = TryReadDouble(() => Convert.ToDouble(fill.Type), 1) == 3;
        if (gradient)
        {
            dynamic gradientStops = fill.GradientStops;
            // The collection is indexed from 1 through Count inclusive.
            for (var index = 1; index <= Convert.ToInt32(gradientStops.Count); index++)
            {
                dynamic stop = gradientStops.Item(index);
                stops.Add(new AdaptiveTouchGradientStop(
                    ReadHex(() => stop.Color.RGB),
                    TryReadDouble(() => Convert.ToDouble(stop.Position), 0),
                    1 - TryReadDouble(() => Convert.ToDouble(stop.Transparency), 0)));
            }
        }

        // The gradient style and angle are read for solid fills too, so those two fields are
        // filled in both cases.
        int style = (int)TryReadDouble(() => Convert.ToDouble(fill.GradientStyle), 1);
        return (gradient ? "gradient" : "solid",
            ReadHex(() => fill.ForeColor.RGB),
            TryReadDouble(() => Convert.ToDouble(fill.Transparency), 0),
            style is 5 or 6 or 7 ? "radial" : "linear",
            TryReadDouble(() => Convert.ToDouble(fill.GradientAngle), 90),
            stops);
    }

    /// <summary>
    /// Swallows every exception, including late-binding errors from a missing member, and returns
    /// null.
    /// </summary>
    private static dynamic? TryRead(Func<object> read)
    {
        try { return read(); }
        catch { return null; }
    }

    /// <summary>
    /// Converts the read value to int and formats it with OfficeRgbToHex. Any exception gives an
    /// empty string.
    /// </summary>
    private static string ReadHex(Func<object> readRgb)
    {
        try { return OfficeRgbToHex(Convert.ToInt32(readRgb())); }
        catch { return string.Empty; }
    }
}

// The twelve theme colour slots the touch page offers (scheme order: dark 1 .. followed hyperlink),
// with the Office theme's colours before a presentation is read, and the tones the page steps through.
internal static class ColorWorkbenchThemeCatalog
{
    public static IReadOnlyList<ColorWorkbenchThemeSlot> Slots { get; } =
    [
        new(1, "dark1", "深色 1", "#000000"),
        new(2, "light1", "浅色 1", "#FFFFFF"),
        new(3, "dark2", "深色 2", "#44546A"),
        new(4, "light2", "浅色 2", "#E7E6E6"),
        new(5, "accent1", "着色 1", "#4472C4"),
        new(6, "accent2", "着色 2", "#ED7D31"),
        new(7, "accent3", "着色 3", "#A5A5A5"),
        new(8, "accent4", "着色 4", "#FFC000"),
        new(9, "accent5", "着色 5", "#5B9BD5"),
        new(10, "accent6", "着色 6", "#70AD47"),
        new(11, "hyperlink", "超链接", "#0563C1"),
        new(12, "followedHyperlink", "已访问的超链接", "#954F72")
    ];

    /// <summary>
    /// Six steps, in the order the page steps through them: 0 first, then three positive values,
    /// then two negative ones.
    /// </summary>
    public static float[] ToneBrightness { get; } = [0f, 0.8f, 0.6f, 0.4f, -0.25f, -0.5f];
}

/// <summary>
/// Index equals the slot's position in Slots plus one.
/// </summary>
internal sealed record ColorWorkbenchThemeSlot(int Index, string Key, string Label, string DefaultHex);
