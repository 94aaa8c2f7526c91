/*
 * Writes requested font names into a slide owner's theme font scheme and provides COM readers with
 * fallback values. UpdateOwnerThemeFonts walks Theme, ThemeFontScheme and its major and minor font
 * collections, sets East Asian and Latin names for titles (major) and body text (minor), then
 * updates supplemental fonts by rewriting the scheme XML. Each successful slot adds to
 * UpdatedThemeSlots and each failure to FailedObjects on the shared result. Errors while reaching
 * the theme or scheme are not caught here; they reach the caller after the references are
 * released.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void UpdateOwnerThemeFonts(dynamic owner, PresentationFontReplaceRequest request, PresentationFontReplaceResult result)
    {
        dynamic? theme = null;
        dynamic? scheme = null;
        dynamic? majorFonts = null;
        dynamic? minorFonts = null;

        try
        {
            theme = owner.Theme;

            scheme = theme.ThemeFontScheme;

            majorFonts = scheme.MajorFont;
            minorFonts = scheme.MinorFont;

            // Major fonts take the title names and minor fonts the body names; blank names are
            // skipped inside SetThemeFontName.
            SetThemeFontName(majorFonts, msoThemeEastAsian, request.ZhTitle, result);
            SetThemeFontName(majorFonts, msoThemeLatin, request.EnTitle, result);
            SetThemeFontName(minorFonts, msoThemeEastAsian, request.ZhBody, result);
            SetThemeFontName(minorFonts, msoThemeLatin, request.EnBody, result);
            UpdateSupplementalThemeFonts(scheme, request, result);
        }
        finally
        {
            // References are released innermost first; ReleaseComReference may receive null for
            // any reference that was never obtained.
            ReleaseComReference(minorFonts);
            ReleaseComReference(majorFonts);
            ReleaseComReference(scheme);
            ReleaseComReference(theme);
        }
    }

    private static void UpdateSupplementalThemeFonts(object scheme, PresentationFontReplaceRequest request, PresentationFontReplaceResult result)
    {
        try
        {
            string xml = ReadThemeFontSchemeXml(scheme);
            // Only ZhTitle and ZhBody feed the XML update; when it returns false, the scheme is
            // not reloaded and no slots are counted.
            if (!TryUpdateSupplementalThemeFontXml(xml, request.ZhTitle, request.ZhBody, out string updatedXml, out int updatedSlots))
            {
                return;
            }

            LoadThemeFontSchemeXml(scheme, updatedXml);
            result.UpdatedThemeSlots += updatedSlots;
        }
        catch
        {
            // Any read, update or load error counts as one failed object.
            result.FailedObjects++;
        }
    }

    private static void SetThemeFontName(dynamic fonts, int languageIndex, string fontName, PresentationFontReplaceResult result)
    {
        if (string.IsNullOrWhiteSpace(fontName))
        {
            return;
        }

        dynamic? font = null;
        try
        {
            font = fonts.Item(languageIndex);
            // The name is trimmed before it is written; the slot counts as updated only if the
            // assignment did not throw.
            font.Name = fontName.Trim();
            result.UpdatedThemeSlots++;
        }
        catch
        {
            result.FailedObjects++;
        }
        finally
        {
            ReleaseComReference(font);
        }
    }

    private static void IncrementObjectScope(FontObjectScope scope, PresentationFontReplaceResult result)
    {
        // Scopes other than Slide, Master and Notes change no counter.
        switch (scope)
        {
            case FontObjectScope.Slide:
                result.SlideObjects++;
                break;
            case FontObjectScope.Master:
                result.MasterObjects++;
                break;
            case FontObjectScope.Notes:
                result.NotesObjects++;
                break;
        }
    }

    /// <summary>
    /// A reader that throws, or a value that cannot be converted, yields the fallback, which is 0
    /// unless one is given.
    /// </summary>
    private static int ReadInt(Func<dynamic> reader, int fallback = 0)
    {
        try
        {
            return Convert.ToInt32(reader());
        }
        catch
        {
            return fallback;
        }
    }


    private static double ReadDouble(Func<dynamic> reader, double fallback = 0)
    {
        try
        {
            // Same fallback rule as ReadInt, applied to a double conversion.
            return Convert.ToDouble(reader());
        }
        catch
        {
            return fallback;
        }
    }

    private static string ReadString(Func<dynamic> reader)
    {
        try
        {
            // Any exception from the reader or the conversion gives an empty string, not null.
            return Convert.ToString(reader()) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
