/*
 * Readers used when a snapshot is taken: line spacing as a multiple, line spacing in points, and
 * space after paragraphs. Each tries the TextFrame path first and then TextFrame2, and uses a
 * default when neither gives a usable number. TryReadDouble turns any failed or non-finite read
 * into false.
 */
using System;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class KScaleSession
    {
        private sealed partial class ShapeSnapshot
        {
            private static double ReadLineSpacingMultiple(dynamic shape, double fontSize)
            {
                double directLine;
                if (TryReadLineSpacingMultiple(
                    () => shape.TextFrame.TextRange.ParagraphFormat.SpaceWithin,
                    () => shape.TextFrame.TextRange.ParagraphFormat.LineRuleWithin,
                    fontSize,
                    out directLine))
                {
                    return directLine;
                }

                if (TryReadLineSpacingMultiple(
                    () => shape.TextFrame2.TextRange.ParagraphFormat.SpaceWithin,
                    () => shape.TextFrame2.TextRange.ParagraphFormat.LineRuleWithin,
                    fontSize,
                    out directLine))
                {
                    return directLine;
                }

                // A multiple of 1.2 is used when no path gives a positive spacing.
                return 1.2;
            }

            private static bool TryReadLineSpacingMultiple(
                Func<object> readSpacing,
                Func<object> readRule,
                double fontSize,
                out double value)
            {
                value = 0;
                // An unreadable, zero or negative spacing makes the caller try the next path.
                if (!TryReadDouble(readSpacing, out var spacing) || spacing <= 0)
                {
                    return false;
                }

                // If the rule can't be read it stays 0, and that value is what gets compared with
                // msoFalse.
                var rule = 0;
                try
                {
                    rule = Convert.ToInt32(readRule());
                }
                catch
                {
                }

                // A spacing of 10 or less with the rule on is taken as a multiple already;
                // anything else is taken as points and divided by the font size, floored at 1. For
                // example, 18pt on a 12pt font gives 1.5.
                value = rule != msoFalse && spacing <= 10
                    ? spacing
                    : spacing / Math.Max(1, fontSize);
                // Pins the multiple to 0.5..4, so 60pt on a 10pt font gives 4 rather than 6.
                value = Clamp(value, 0.5, 4);
                return true;
            }

            private static bool TryReadLineSpacing(
                Func<object> readSpacing,
                Func<object> readRule,
                double fontSize,
                out double value)
            {
                value = 0;
                if (!TryReadDouble(readSpacing, out var spacing) || spacing <= 0)
                {
                    return false;
                }

                var rule = 0;
                try
                {
                    rule = Convert.ToInt32(readRule());
                }
                catch
                {
                }

                // This is the reverse of the multiple reader: a multiple of 1.5 on a 12pt font
                // gives 18pt, at least 1, and a value in points is kept as read.
                value = rule != msoFalse && spacing <= 10
                    ? Math.Max(1, fontSize * spacing)
                    : spacing;
                return true;
            }

            /// <summary>
            /// Negative values are rejected on each path, and 0 is returned when both fail.
            /// </summary>
            private static double ReadParagraphAfterSpacing(dynamic shape)
            {
                if (TryReadDouble(() => shape.TextFrame.TextRange.ParagraphFormat.SpaceAfter, out var spaceAfter)
                    && spaceAfter >= 0)
                {
                    return spaceAfter;
                }

                if (TryReadDouble(() => shape.TextFrame2.TextRange.ParagraphFormat.SpaceAfter, out spaceAfter)
                    && spaceAfter >= 0)
                {
                    return spaceAfter;
                }

                return 0;
            }

            private static bool TryReadDouble(Func<object> read, out double value)
            {
                value = 0;
                try
                {
                    value = Convert.ToDouble(read());
                    return !double.IsNaN(value) && !double.IsInfinity(value);
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
