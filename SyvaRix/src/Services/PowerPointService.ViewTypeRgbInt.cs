/*
 * Reads the view type of a PowerPoint window or its active pane by reflection and tells master
 * views apart. Also converts hex color strings to PowerPoint's integer RGB.
 */
using System;
using System.Drawing;
using System.Reflection;
using Microsoft.Office.Interop.PowerPoint;
namespace SyvaRix.Services
{
public sealed partial class PowerPointService
{
    private static int ReadPowerPointViewType(object source)
    {
        // Any failure gives -1, which equals no view-type code listed here.
        try { return Convert.ToInt32(source.GetType().InvokeMember("ViewType", BindingFlags.GetProperty, null, source, null)); }
        catch { return -1; }
    }
    private static int ReadPowerPointActivePaneViewType(object window)
    {
        try
        {
            object? pane = window.GetType().InvokeMember("ActivePane", BindingFlags.GetProperty, null, window, null);
            // A null pane also gives -1.
            return pane is null ? -1 : ReadPowerPointViewType(pane);
        }
        catch { return -1; }
    }
    private static bool IsPowerPointMasterView(int viewType) => viewType == ppViewSlideMaster || viewType == (int)PpViewType.ppViewHandoutMaster || viewType == (int)PpViewType.ppViewNotesMaster || viewType == (int)PpViewType.ppViewTitleMaster || viewType == (int)PpViewType.ppViewMasterThumbnails;
    /// <summary>
    /// Packs red in the low byte, then green, then blue; "FF8000" and "#FF8000" both give 255 | 128
    /// &lt;&lt; 8 = 33023.
    /// </summary>
    public int RgbInt(string hex) { var color = ColorTranslator.FromHtml(hex.StartsWith("#", StringComparison.Ordinal) ? hex : "#" + hex); return color.R | (color.G << 8) | (color.B << 16); }
}

}
