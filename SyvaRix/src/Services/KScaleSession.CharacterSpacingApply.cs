/*
 * Writes character spacing to a shape's text through TextFrame2. It first sets Font.Spacing on the
 * whole range. If that throws, it writes each character on its own, for texts of at most 512
 * characters, and reports whether any write went through.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using SyvaRix.Models;

namespace SyvaRix.Services
{
    public sealed partial class KScaleSession
    {
        private static bool ApplyCharacterSpacingToTextFrame2(
            dynamic shape,
            double value)
        {
            bool applied = false;

            try
            {
                dynamic textRange = shape.TextFrame2.TextRange;
                textRange.Font.Spacing = (float)value;
                return true;
            }
            catch
            {
            }

            try
            {
                dynamic textRange = shape.TextFrame2.TextRange;
                // TextRangeLength gives 0 when the length can't be read, so the loop below then
                // does nothing and false is returned.
                dynamic textLength = TextRangeLength(textRange);
                if (textLength > 512)
                {
                    return false;
                }

                // Characters are 1-based here. A character that fails is skipped, so a partial
                // write still returns true.
                for (int i = 1; i <= textLength; i++)
                {
                    try
                    {
                        textRange.Characters(i, 1).Font.Spacing = (float)value;
                        applied = true;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return applied;
        }
    }
}
