/*
 * Reads each font name a font object exposes: Name, NameFarEast, NameAscii, and the names on its
 * Latin and EastAsian sub-objects. Each name passes through AddUsableFontName into a
 * case-insensitive set, and each surviving name is recorded with the font's bold state. Each read
 * is isolated, because a property the object lacks simply throws.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void AddFontNames(dynamic? font, FontUsageCollector fonts)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool bold = false;
        // Bold may come back as a bool or as an integer tri-state. Only the integer msoTrue counts
        // as bold, so any other integer records false.
        try { object boldValue = font.Bold; bold = boldValue is bool b ? b : Convert.ToInt32(boldValue) == msoTrue; } catch { }
        try { AddUsableFontName(names, Convert.ToString(font.Name)); } catch { }
        try { AddUsableFontName(names, Convert.ToString(font.NameFarEast)); } catch { }
        try { AddUsableFontName(names, Convert.ToString(font.NameAscii)); } catch { }
        dynamic? latin = null;
        try
        {
            latin = font.Latin;
            AddUsableFontName(names, Convert.ToString(latin.Name));
        }
        catch { }
        finally { ReleaseComReference(latin); }
        dynamic? eastAsian = null;
        try
        {
            eastAsian = font.EastAsian;
            AddUsableFontName(names, Convert.ToString(eastAsian.Name));
        }
        catch { }
        finally { ReleaseComReference(eastAsian); }
        // Because the names are held in a set, a name found under several properties is added only
        // once per call, whatever its case.
        foreach (var name in names)
        {
            fonts.Add(name, bold);
        }
    }
}
