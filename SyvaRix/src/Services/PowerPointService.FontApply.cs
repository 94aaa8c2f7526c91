/*
 * Applies fonts to PowerPoint text along two paths that share these helpers. The preset path
 * splits text into CJK and non-CJK stretches and gives each stretch the font for its script. The
 * replace path walks shapes recursively and sends groups, tables, charts, SmartArt and plain text
 * to their own handlers. Chart data labels are reached one series at a time and are always treated
 * as body text.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    // Han, kana, bopomofo, Hangul, CJK punctuation and full-width forms take the Chinese font.
    private static bool IsCjk(char character) =>
        character is >= '\u2E80' and <= '\u9FFF'
            or >= '\uAC00' and <= '\uD7AF'
            or >= '\uF900' and <= '\uFAFF'
            or >= '\uFE30' and <= '\uFE4F'
            or >= '\uFF00' and <= '\uFFEF';

    // Writes the Chinese font on CJK runs and the English font on the others; protected runs stay as
    // they are. False when there was no text to walk; a failing range throws to the caller.
    private bool ApplyFontToTextRange(dynamic textRange, string zhFont, string enFont, ISet<string> protectedFonts, FontApplyResult result)
    {
        string text = Convert.ToString(textRange.Text) ?? string.Empty;
        // Characters(index, length) is 1-based, so index starts at 1 while the string is read at
        // index - 1.
        var index = 1;
        while (index <= text.Length)
        {
            var character = text[index - 1];
            // Control characters such as line and paragraph breaks are passed over one at a time.
            // The protected-font check costs one COM call per character, so it runs only when a
            // protected set was given.
            if (char.IsControl(character) || protectedFonts.Count > 0 && IsProtectedFont(textRange.Characters(index, 1).Font, protectedFonts))
            {
                index++;
                continue;
            }

            var useCjkFont = IsCjk(character);
            var length = CountFontRunLength(textRange, text, index, useCjkFont, protectedFonts);
            // The font for the other script is passed as an empty string. Example: for "Ab中文", if
            // CountFontRunLength returns 2 for "Ab", the English font goes on characters 1..2 and
            // the next pass starts at 3 with the Chinese font.
            ApplyFontsToRange(textRange.Characters(index, length).Font, useCjkFont ? zhFont : string.Empty, useCjkFont ? string.Empty : enFont);
            index += length;
        }

        return text.Length > 0;
    }

    private void ProcessFontShape(
        object shape,
        FontObjectScope scope,
        PresentationTextRole? forcedRole,
        FontRoleContext context,
        PresentationFontReplaceRequest request,
        ISet<string> protectedFonts,
        PresentationFontReplaceResult result)
    {
        dynamic item = shape;
        // Groups are checked first and recursed into through ProcessFontShapes with the same
        // forced role and context. Tables and charts come next and take no role, so the text role
        // is worked out only for SmartArt and plain text.
        if (ReadInt(() => item.Type) == msoGroup)
        {
            dynamic? groupItems = null;
            try
            {
                groupItems = item.GroupItems;
                ProcessFontShapes(groupItems, scope, forcedRole, context, request, protectedFonts, result);
            }
            finally
            {
                ReleaseComReference(groupItems);
            }
            return;
        }

        if (ReadInt(() => item.HasTable) != 0)
        {
            ProcessTableFonts(shape, scope, request, protectedFonts, result);
            return;
        }

        if (ReadInt(() => item.HasChart) != 0)
        {
            ProcessChartFonts(shape, scope, request, protectedFonts, result);
            return;
        }

        var role = forcedRole ?? DetermineTextRole(item, context);
        if (ReadInt(() => item.HasSmartArt) != 0)
        {
            ProcessSmartArtFonts(shape, scope, role, request, protectedFonts, result);
            return;
        }

        dynamic? textRange = GetShapeTextRange(item);
        // A shape without a text range is not counted in any object scope.
        if (textRange == null) return;
        try
        {
            IncrementObjectScope(scope, result);
            ApplyPresentationFontsToRange(textRange, role, request, protectedFonts, result);
        }
        finally
        {
            ReleaseComReference(textRange);
        }
    }

    private void ProcessChartTextRange(
        Func<object> readRange,
        FontObjectScope scope,
        PresentationTextRole role,
        PresentationFontReplaceRequest request,
        ISet<string> protectedFonts,
        PresentationFontReplaceResult result)
    {
        dynamic? textRange = null;
        try
        {
            // readRange is called inside the try, so a chart element whose getter throws is
            // dropped quietly. The scope is counted before the fonts are applied, so it stays
            // counted even if applying throws.
            textRange = readRange();
            IncrementObjectScope(scope, result);
            ApplyPresentationFontsToRange(textRange, role, request, protectedFonts, result);
        }
        catch
        {
            // A chart element can be reported present and still have no text range.
        }
        finally
        {
            ReleaseComReference(textRange);
        }
    }

    private void ProcessChartDataLabels(
        dynamic chart,
        FontObjectScope scope,
        PresentationFontReplaceRequest request,
        ISet<string> protectedFonts,
        PresentationFontReplaceResult result)
    {
        dynamic? seriesCollection = null;
        try
        {
            seriesCollection = chart.SeriesCollection();
            var count = ReadInt(() => seriesCollection.Count);
            for (var index = 1; index <= count; index++)
            {
                dynamic? series = null;
                try
                {
                    series = seriesCollection.Item(index);
                    // continue still runs the finally, so each series is released. An exception
                    // outside ProcessChartTextRange, such as one from reading a series, ends the
                    // walk over the remaining series.
                    if (ReadInt(() => series.HasDataLabels) == 0) continue;
                    ProcessChartTextRange(() => series.DataLabels().Format.TextFrame2.TextRange, scope, PresentationTextRole.Body, request, protectedFonts, result);
                }
                finally
                {
                    ReleaseComReference(series);
                }
            }
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(seriesCollection);
        }
    }
}
