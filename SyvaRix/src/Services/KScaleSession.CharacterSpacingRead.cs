/*
 * Reads a shape's character spacing through dynamic access. It tries the TextFrame2 whole text
 * range, then its first character, then the same two reads on TextFrame. It returns the first
 * reading that passes the range check, or 0 when none does.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    private sealed partial class ShapeSnapshot
    {
        private static double ReadCharacterSpacing(dynamic shape)
        {
            double value;
            if (TryReadUsableCharacterSpacing(() => shape.TextFrame2.TextRange.Font.Spacing, out value)) return value;
            if (TryReadUsableCharacterSpacing(() => shape.TextFrame2.TextRange.Characters(1, 1).Font.Spacing, out value)) return value;
            if (TryReadUsableCharacterSpacing(() => shape.TextFrame.TextRange.Font.Spacing, out value)) return value;
            if (TryReadUsableCharacterSpacing(() => shape.TextFrame.TextRange.Characters(1, 1).Font.Spacing, out value)) return value;
            // 0 is returned when all four reads fail or are out of range.
            return 0;
        }

        private static bool TryReadUsableCharacterSpacing(Func<object?> read, out double value)
        {
            // The out value is set to 0 before any early return, so a failed read still leaves it
            // defined.
            value = 0;
            double spacing;
            if (!TryReadDouble(read, out spacing)) return false;
            if (!IsUsableCharacterSpacing(spacing)) return false;
            value = spacing;
            return true;
        }

        private static bool IsUsableCharacterSpacing(double value)
        {
            // Accepts only finite values from -20 to 100 inclusive. For example, 150 or NaN fails
            // here, so ReadCharacterSpacing moves on to its next source.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= -20 && value <= 100;
        }
    }
}
