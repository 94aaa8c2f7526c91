/*
 * Reads theme font names, checks whether a font name can be used, and runs the font preset over
 * every selected shape while recording how many were selected. Nullable annotations are off here,
 * so null strings pass through without warnings.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private static string ReadThemeFontName(dynamic fonts, int languageIndex)
        {
            dynamic item = null;
            try
            {
                // Item(index) is tried first and the indexer second, and each attempt releases the
                // object it read. A name that fails IsUsableFontName falls through to the next
                // attempt, and in the end an empty string is returned.
                item = fonts.Item(languageIndex);
                var name = Convert.ToString(item.Name);
                if (IsUsableFontName(name))
                {
                    return name.Trim();
                }
            }
            catch
            {
            }
            finally
            {
                ReleaseComReference(item);
            }

            try
            {
                item = fonts[languageIndex];
                var name = Convert.ToString(item.Name);
                if (IsUsableFontName(name))
                {
                    return name.Trim();
                }
            }
            catch
            {
            }
            finally
            {
                ReleaseComReference(item);
            }

            return string.Empty;
        }

        internal static bool IsUsableFontName(string name)
        {
            // Null counts as empty. Blank names, names starting with "+" and the literal "-2" are
            // rejected.
            var text = (name ?? string.Empty).Trim();
            return text.Length > 0 && !text.StartsWith("+", StringComparison.Ordinal) &&
                   !string.Equals(text, "-2", StringComparison.Ordinal);
        }

        public FontApplyResult ApplyFontPresetToSelection(string zhFont, string enFont, ISet<string> protectedFonts)
        {
            var result = new FontApplyResult();
            var shapes = GetSelectedShapes();
            result.SelectedObjects = shapes.Count;

            foreach (dynamic shape in shapes)
            {
                ApplyFontToShape(shape, zhFont, enFont, protectedFonts, result);
            }

            return result;
        }
    }
}
