/*
 * Copies text frame margins and word wrap from a source shape to a split text box. Each property
 * is set in its own try, so one failure does not stop the rest.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void CopyTextFrameStyle(dynamic sourceShape, dynamic targetShape, TextSplitMode mode)
    {
        try
        {
            // In character mode all four margins are set to zero and wrapping is turned off. Other
            // modes copy the source values.
            targetShape.TextFrame.MarginLeft = mode == TextSplitMode.Character ? 0 : sourceShape.TextFrame.MarginLeft;
        }
        catch
        {
        }

        try
        {
            targetShape.TextFrame.MarginRight = mode == TextSplitMode.Character ? 0 : sourceShape.TextFrame.MarginRight;
        }
        catch
        {
        }

        try
        {
            targetShape.TextFrame.MarginTop = mode == TextSplitMode.Character ? 0 : sourceShape.TextFrame.MarginTop;
        }
        catch
        {
        }

        try
        {
            targetShape.TextFrame.MarginBottom = mode == TextSplitMode.Character ? 0 : sourceShape.TextFrame.MarginBottom;
        }
        catch
        {
        }

        try
        {
            targetShape.TextFrame.WordWrap = mode == TextSplitMode.Character ? msoFalse : sourceShape.TextFrame.WordWrap;
        }
        catch
        {
        }
    }
}
