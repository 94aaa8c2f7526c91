/*
 * Runs a callback on each shape selected in the active window and returns how many calls finished
 * without throwing.
 */
using System;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private int ForEachSelectedShape(Action<dynamic> action)
    {
        try
        {
            dynamic range = _ppt.Application.ActiveWindow.Selection.ShapeRange;
            dynamic count = Convert.ToInt32(range.Count);
            int handled = 0;
            for (int i = 1; i <= count; i++)
            {
                // A shape whose callback throws is skipped and not counted.
                try { action(range.Item(i)); handled++; } catch { }
            }
            return handled;
        }
        catch
        {
            // Any failure reading the selection or its count yields zero.
            return 0;
        }
    }
}
