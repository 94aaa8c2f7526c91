/*
 * Replaces exact RGB color values in PowerPoint text through late-bound COM calls, and lists font
 * names from the font usage scan. A text range's whole font color is tried first, and the range is
 * handled run by run only when that fails. Errors are swallowed and count as no change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private static bool ReplaceExactRgbInTextRange(dynamic textRange, IReadOnlyDictionary<int, int> replacements)
        {
            try
            {
                // If the range-wide color is a key, the runs are skipped; an exception or a
                // missing key here falls through to the per-run pass.
                if (ReplaceExactRgbInColor(textRange.Font.Color, replacements))
                {
                    return true;
                }
            }
            catch
            {
            }

            dynamic runs = null;
            try
            {
                runs = textRange.Runs();
                var count = Convert.ToInt32(runs.Count);
                bool changed = false;
                // The COM Runs collection is 1-based, so the loop runs from 1 to count inclusive.
                for (var i = 1; i <= count; i++)
                {
                    dynamic run = null;
                    try
                    {
                        run = runs.Item(i);
                        // The |= keeps an earlier run's success; a run that throws is skipped, and
                        // its reference is still released in finally.
                        changed |= ReplaceExactRgbInColor(run.Font.Color, replacements);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        ReleaseComReference(run);
                    }
                }

                return changed;
            }
            catch
            {
                return false;
            }
            finally
            {
                ReleaseComReference(runs);
            }
        }

        private static bool ReplaceExactRgbInColor(dynamic color, IReadOnlyDictionary<int, int> replacements)
        {
            try
            {
                int rgb = Convert.ToInt32(color.RGB);
                // Only exact integer keys match, so a color differing by one unit from a key is
                // left unchanged.
                if (!replacements.TryGetValue(rgb, out var replacement))
                {
                    return false;
                }

                color.RGB = replacement;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public List<string> ScanFonts()
        {
            // Names that differ only by case collapse to the first one seen. The ordinal ThenBy
            // fixes the order of names the culture comparison treats as equal.
            return ScanFontUsage()
                .Select(item => item.Name)
                .Where(IsUsableFontName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(name => name, StringComparer.Ordinal)
                .ToList();
        }
    }
}
