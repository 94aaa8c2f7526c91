using System;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string ResizeSelection(int direction)
    {
        dynamic shapes = _ppt.Application.ActiveWindow.Selection.ShapeRange;
        // Each call scales by 2.5%, e.g. 200 points becomes 205 or 195; zero or negative direction
        // shrinks.
        var factor = direction > 0 ? 1.025f : 0.975f;
        // ShapeRange items are 1-based.
        for (var index = 1; index <= Convert.ToInt32(shapes.Count); index++)
        {
            dynamic shape = shapes.Item(index);
            // Centers are taken before resizing so the shape scales about its own middle.
            var centerX = Convert.ToSingle(shape.Left) + (Convert.ToSingle(shape.Width) / 2f);
            var centerY = Convert.ToSingle(shape.Top) + (Convert.ToSingle(shape.Height) / 2f);
            // Height is read before Width is written so it scales from its pre-resize value.
            var originalHeight = Convert.ToSingle(shape.Height);
            shape.Width = Math.Max(1f, Convert.ToSingle(shape.Width) * factor);
            shape.Height = Math.Max(1f, originalHeight * factor);
            shape.Left = centerX - (Convert.ToSingle(shape.Width) / 2f);
            shape.Top = centerY - (Convert.ToSingle(shape.Height) / 2f);
        }

        return direction > 0 ? "对象已放大" : "对象已缩小";
    }
}
