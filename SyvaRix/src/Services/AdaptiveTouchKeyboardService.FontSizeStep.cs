/*
 * Steps the selected text's font size by a signed amount, clamped to 5–400, and returns a
 * formatted label.
 */
using System;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string AdjustFontSize(int direction)
        {
            dynamic range = GetSelectedTextRange();
            float size = Convert.ToSingle(range.Font.Size);
            // A size of zero or less falls back to 18 before stepping.
            if (size <= 0)
            {
                size = 18;
            }

            // For example, size 5 with direction -1 gives 4, which is clamped back to 5.
            var updated = Math.Clamp(size + direction, 5f, 400f);
            range.Font.Size = updated;
            return string.Format("字号 {0:0.#} 磅", updated);
        }
}
