/*
 * Measures runs of consecutive characters in a text range that share one script class (CJK or
 * not), and applies separate Chinese and English font names to a font object through late-bound
 * calls.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Positions are 1-based: the character at startIndex is counted as the run's first, and each
    /// loop step checks position index via text[index - 1]. For "ab中" from 1 with useCjkFont false,
    /// 'b' extends the run to 2 and '中' stops it, returning 2.
    /// </summary>
    private static int CountFontRunLength(object textRange, string text, int startIndex, bool useCjkFont, ISet<string> protectedFonts)
    {
        var runLength = 1;
        for (var index = startIndex + 1; index <= text.Length; index++)
        {
            var character = text[index - 1];
            if (char.IsControl(character) || IsCjk(character) != useCjkFont)
            {
                break;
            }

            // Per-character font lookups happen only when protected fonts exist, and a failed
            // lookup ends the run instead of throwing.
            if (protectedFonts.Count > 0)
            {
                try
                {
                    var candidate = ((dynamic)textRange).Characters(index, 1);
                    if (IsProtectedFont(candidate.Font, protectedFonts))
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }
            }

            runLength++;
        }

        return runLength;
    }

    private static void ApplyFontsToRange(dynamic font, string zhFont, string enFont)
    {
        var hasZh = !string.IsNullOrWhiteSpace(zhFont);
        var hasEn = !string.IsNullOrWhiteSpace(enFont);
        if (hasZh)
        {
            // Each property is set in its own try, so one the font object lacks doesn't skip the
            // rest.
            try { font.NameFarEast = zhFont; } catch { }
            try { font.EastAsian.Name = zhFont; } catch { }
        }

        if (hasEn)
        {
            try { font.NameAscii = enFont; } catch { }
            try { font.NameOther = enFont; } catch { }
            try { font.NameComplexScript = enFont; } catch { }
            try { font.Latin.Name = enFont; } catch { }
        }

        // The general Name is set only when exactly one font is given; with both, it stays
        // unchanged.
        if (hasZh && !hasEn)
        {
            try { font.Name = zhFont; } catch { }
        }
        else if (hasEn && !hasZh)
        {
            try { font.Name = enFont; } catch { }
        }
    }
}
