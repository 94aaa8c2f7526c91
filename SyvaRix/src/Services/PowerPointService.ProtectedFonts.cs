/*
 * Decides whether a late-bound font object uses a name from the given set, checking its Name,
 * NameFarEast and NameAscii properties in turn and treating a property that throws as no match.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool IsProtectedFont(dynamic font, System.Collections.Generic.ISet<string> protectedFonts)
    {
        // With an empty set, no font property is read.
        if (protectedFonts.Count == 0)
        {
            return false;
        }
        try
        {
            string text = Convert.ToString(font.Name);
            // Blank names are skipped, and the first match returns without reading the remaining
            // properties.
            if (!string.IsNullOrWhiteSpace(text) && protectedFonts.Contains(text))
            {
                return true;
            }
        }
        catch
        {
        }
        try
        {
            string text = Convert.ToString(font.NameFarEast);
            if (!string.IsNullOrWhiteSpace(text) && protectedFonts.Contains(text))
            {
                return true;
            }
        }
        catch
        {
        }
        try
        {
            string text = Convert.ToString(font.NameAscii);
            if (!string.IsNullOrWhiteSpace(text) && protectedFonts.Contains(text))
            {
                return true;
            }
        }
        catch
        {
        }
        // Reached when no property matched or every read threw.
        return false;
    }
}
