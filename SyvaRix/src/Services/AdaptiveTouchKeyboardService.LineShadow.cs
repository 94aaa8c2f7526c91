/*
 * Applies line dash style, arrowheads and shadow settings to every shape that ForEachSelectedShape
 * visits. The count it returns decides between the success status and a prompt to select a shape.
 * Discrete choices start a new undo entry through _ppt.StartNewUndoEntry, while slider values use
 * StartUndoEntryForContinuousChange. Every setter then increments _revision.
 */
using System;
using System.Threading;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string SetLineDashStyle(double value)
    {
        // The value is rounded and clamped to 1–12. Making the line visible ensures the chosen
        // style is shown.
        var dashStyle = Math.Clamp((int)Math.Round(value), 1, 12);
        _ppt.StartNewUndoEntry();
        var count = ForEachSelectedShape((dynamic shape) =>
        {
            var line = shape.Line;
            line.Visible = MsoTrue;
            line.DashStyle = dashStyle;
        });
        Interlocked.Increment(ref _revision);
        return count > 0 ? "线条样式已更新" : "请先选择形状";
    }

    private string SetLineArrowheadStyle(double value, bool begin)
    {
        // The value is rounded and clamped to 1–6. The begin flag selects whether the start or the
        // end arrowhead is set.
        var arrowheadStyle = Math.Clamp((int)Math.Round(value), 1, 6);
        _ppt.StartNewUndoEntry();
        var count = ForEachSelectedShape((dynamic shape) =>
        {
            var line = shape.Line;
            line.Visible = MsoTrue;
            if (begin)
            {
                line.BeginArrowheadStyle = arrowheadStyle;
            }
            else
            {
                line.EndArrowheadStyle = arrowheadStyle;
            }
        });
        Interlocked.Increment(ref _revision);
        return count > 0 ? (begin ? "线条起点箭头已更新" : "线条终点箭头已更新") : "请先选择形状";
    }

    private string SetShadowEnabled(double value)
    {
        // Values of 0.5 or more turn the shadow on. Visible receives MsoTrue or 0.
        var enabled = value >= 0.5;
        _ppt.StartNewUndoEntry();
        var count = ForEachSelectedShape((dynamic shape) => shape.Shadow.Visible = enabled ? MsoTrue : 0);
        Interlocked.Increment(ref _revision);
        return count > 0 ? enabled ? "阴影已开启" : "阴影已关闭" : "请先选择形状";
    }

    private string SetShadowColor(double value)
    {
        var color = PackedToColor(value);
        // The packed colour is reordered to Office's layout before it is written, but the status
        // still shows #RRGGBB.
        var rgb = ColorToOfficeRgb(color);
        StartUndoEntryForContinuousChange();
        var count = ForEachSelectedShape((dynamic shape) =>
        {
            shape.Shadow.Visible = MsoTrue;
            shape.Shadow.ForeColor.RGB = rgb;
        });
        Interlocked.Increment(ref _revision);
        return count > 0 ? $"阴影颜色 #{color.R:X2}{color.G:X2}{color.B:X2}" : "请先选择形状";
    }

    private string SetShadowNumber(double value, string property)
    {
        // Transparency is a percent from 0 to 100 and is written as a fraction, so 40 becomes 0.4.
        // Size is clamped to 20–200 and blur to 0–100. Any other property name only makes the
        // shadow visible.
        var normalized = property switch
        {
            "transparency" => Math.Clamp(value, 0, 100),
            "size" => Math.Clamp(value, 20, 200),
            "blur" => Math.Clamp(value, 0, 100),
            _ => value
        };
        StartUndoEntryForContinuousChange();
        var count = ForEachSelectedShape((dynamic shape) =>
        {
            var shadow = shape.Shadow;
            shadow.Visible = MsoTrue;
            switch (property)
            {
                case "transparency":
                    shadow.Transparency = normalized / 100.0;
                    break;
                case "size":
                    shadow.Size = normalized;
                    break;
                case "blur":
                    shadow.Blur = normalized;
                    break;
            }
        });
        Interlocked.Increment(ref _revision);
        return count > 0 ? "阴影参数已更新" : "请先选择形状";
    }
}
