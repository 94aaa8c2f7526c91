/*
 * Classifies a text shape as a title or as body text. Placeholders are decided by their
 * placeholder type. Other shapes are decided first by theme font references, and then by a rule
 * based on text length, line count, vertical position, and font size compared with the slide's
 * median font size. BuildFontRoleContext supplies that slide height and median from the slide's
 * shapes.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private PresentationTextRole DetermineTextRole(dynamic shape, FontRoleContext context)
    {
        if (ReadInt(() => shape.Type) == msoPlaceholder)
        {
            var placeholderType = ReadInt(() => shape.PlaceholderFormat.Type);
            // Only the three title placeholder kinds count as Title. Every other placeholder,
            // including a subtitle, is Body.
            return placeholderType is ppPlaceholderTitle or ppPlaceholderCenterTitle or ppPlaceholderVerticalTitle
                ? PresentationTextRole.Title
                : PresentationTextRole.Body;
        }

        dynamic? textRange = null;
        dynamic? font = null;
        try
        {
            textRange = GetShapeTextRange(shape);
            if (textRange == null)
            {
                return PresentationTextRole.Body;
            }

            font = textRange.Font;
            var themeRole = DetectThemeRoleFromScriptNames(new[]
            {
                ReadString(() => font.NameAscii),
                ReadString(() => font.NameFarEast),
                ReadString(() => font.Name)
            });

            if (themeRole.HasValue)
            {
                return themeRole.Value;
            }

            var text = ReadString(() => textRange.Text).Trim();
            // Counts line breaks plus one: "Q3\rResults" gives 2 lines, and an empty string still
            // counts as 1.
            var lineCount = Math.Max(1, text.Count(character => character == '\r' || character == '\n') + 1);
            var fontSize = ReadDouble(() => font.Size);
            // If Top cannot be read, it defaults to the slide height, which fails the test for the
            // upper 38% of the slide.
            var top = ReadDouble(() => shape.Top, context.SlideHeight);
            // With a median of 20 the threshold is 25.6 points. With a median of 12 it is 18, the
            // minimum.
            var fallbackTitleFontSize = Math.Max(18, context.MedianFontSize * 1.28);

            // Every condition must hold: 1–80 characters, at most two lines, a top within the
            // upper 38% of the slide (up to 205.2 on a 540-point slide), and a font size at or
            // above the threshold.
            var isTitle = text.Length > 0
                          && text.Length <= 80
                          && lineCount <= 2
                          && top <= context.SlideHeight * 0.38
                          && fontSize >= fallbackTitleFontSize;

            return isTitle
                ? PresentationTextRole.Title
                : PresentationTextRole.Body;
        }
        catch
        {
            return PresentationTextRole.Body;
        }
        finally
        {
            // Runs on every path, including the early returns, and releases the references in the
            // reverse order they were acquired.
            ReleaseComReference(font);
            ReleaseComReference(textRange);
        }
    }

    internal static PresentationTextRole? DetectThemeRoleFromScriptNames(IEnumerable<string?> names)
    {
        var normalizedNames = (names ?? Array.Empty<string?>())
            .Select(name => (name ?? string.Empty).Trim())
            .Where(name => name.Length > 0)
            .ToArray();

        // Theme font references start with +mj- (major) or +mn- (minor). A major reference in any
        // name wins over a minor reference in another, because it is checked first.
        if (normalizedNames.Any(name => name.StartsWith("+mj-", StringComparison.OrdinalIgnoreCase)))
        {
            return PresentationTextRole.Title;
        }

        if (normalizedNames.Any(name => name.StartsWith("+mn-", StringComparison.OrdinalIgnoreCase)))
        {
            return PresentationTextRole.Body;
        }

        return null;
    }

    private FontRoleContext BuildFontRoleContext(dynamic shapes, double slideWidth, double slideHeight)
    {
        var fontSizes = new List<double>();
        CollectFontSizes(shapes, fontSizes);
        fontSizes.Sort();

        // Takes the median of the sorted sizes: [12, 18, 24, 32] gives 21, [12, 18, 24] gives 18,
        // and no sizes gives 18.
        var medianFontSize = fontSizes.Count == 0
            ? 18
            : fontSizes.Count % 2 == 0
                ? (fontSizes[fontSizes.Count / 2 - 1] + fontSizes[fontSizes.Count / 2]) / 2
                : fontSizes[fontSizes.Count / 2];
        return new FontRoleContext(slideWidth, slideHeight, medianFontSize);
    }
}
