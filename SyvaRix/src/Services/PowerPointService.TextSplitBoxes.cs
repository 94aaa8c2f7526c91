/*
 * Builds the pieces of a text split. AddTextRangePart keeps non-blank segments together with their
 * source range. CreateSplitTextBox adds a text box for one part, fills in its text, and copies the
 * source's frame and range formatting. GetSplitTextBoxBounds places each box over the segment's
 * measured bounds when they can be read. Otherwise it lays the boxes out by index, in a grid for
 * character mode or in a vertical stack for other modes.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void AddTextRangePart(List<TextSplitPart> parts, dynamic textRange)
    {
        try
        {
            // Only line-break characters are trimmed from the ends before the blank check; leading
            // and trailing spaces stay in the stored text.
            var text = TrimSegmentText(Convert.ToString(textRange.Text) ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(text))
            {
                parts.Add(new TextSplitPart(text, textRange));
            }
        }
        catch
        {
        }
    }

    private static string TrimSegmentText(string text)
    {
        return text.Trim('\r', '\n', '\v');
    }

    private static object? CreateSplitTextBox(object slideObject, object sourceShapeObject, object sourceTextRangeObject, TextSplitPart part, int index, TextSplitMode mode)
    {
        try
        {
            dynamic slide = slideObject;
            dynamic sourceShape = sourceShapeObject;
            dynamic sourceTextRange = sourceTextRangeObject;
            var (left, top, width, height) = GetSplitTextBoxBounds(sourceShapeObject, sourceTextRangeObject, part.Range, index, mode);
            dynamic textBox = slide.Shapes.AddTextbox(msoTextOrientationHorizontal, left, top, width, height);
            textBox.TextFrame.TextRange.Text = part.Text;
            CopyTextFrameStyle(sourceShape, textBox, mode);
            // Styles the box from the part's own range when there is one, and from the whole
            // source range otherwise.
            CopyTextRangeStyle(part.Range ?? sourceTextRange, textBox.TextFrame.TextRange);
            return textBox;
        }
        catch
        {
            return null;
        }
    }

    private static (double Left, double Top, double Width, double Height) GetSplitTextBoxBounds(object sourceShape, object sourceTextRange, object? sourceRange, int index, TextSplitMode mode)
    {
        TryGetShapeBounds(sourceShape, out var left, out var top, out var width, out var height);
        // The font size comes from the part's range, then the source range, then 18. The default
        // height is that size plus 8, at least 18, so a 24-point font gives 32.
        var sourceFontSize = GetFontSize(sourceRange, GetFontSize(sourceTextRange, 18));
        var fallbackHeight = Math.Max(18, sourceFontSize + 8);
        if (TryGetTextRangeBounds(sourceRange, out var rangeLeft, out var rangeTop, out var rangeWidth, out var rangeHeight))
        {
            // Character mode uses the segment's own box, with 6 points added to the width and 4 to
            // the height. Other modes keep the shape's left edge and width and take only the
            // segment's top and height.
            return mode == TextSplitMode.Character
                ? (rangeLeft, rangeTop, Math.Max(12, rangeWidth + 6), Math.Max(fallbackHeight, rangeHeight + 4))
                : (left, rangeTop, Math.Max(12, width), Math.Max(fallbackHeight, rangeHeight + 4));
        }

        if (mode == TextSplitMode.Character)
        {
            var cellWidth = Math.Max(12, sourceFontSize * 1.15);
            var lineHeight = Math.Max(18, sourceFontSize + 6);
            // For example, a 20-point font gives 23-point cells and 26-point lines. A shape 100
            // points wide fits 4 columns, so index 5 goes in column 1 of row 1.
            var maxColumns = Math.Max(1, (int)Math.Floor(Math.Max(width, cellWidth) / cellWidth));
            return (left + (index % maxColumns) * cellWidth, top + (index / maxColumns) * lineHeight, cellWidth, lineHeight);
        }

        // Segments are stacked one default height apart: index 2 with a 32-point height sits 64
        // points below the top of the shape.
        return (left, top + index * fallbackHeight, Math.Max(12, width), fallbackHeight);
    }
}
