/*
 * Edits the gradient fill and the outline of the current PowerPoint selection from numeric
 * touch-keyboard inputs, and returns a status message for each action. Each gradient edit reads
 * the selection's gradient into a definition, copies its stops, changes them and sends the whole
 * definition back through one apply step. That step opens an undo entry and increments the shared
 * revision counter. Each line edit runs a lambda over the selected shapes and reports a prompt
 * when no shape was updated.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string UpdateGradientStopColor(double value, double value2)
    {
        var definition = ReadCurrentGradientDefinition();
        // The value is rounded and clamped to a valid stop index, so 2.6 with three stops picks
        // index 2, which the message shows as stop 3.
        var index = Math.Clamp((int)Math.Round(value), 0, definition.Stops.Count - 1);
        // The stops are copied, changed, and then the whole list is assigned back to the
        // definition.
        var stops = definition.Stops.Select(CloneGradientStop).ToList();
        var color = PackedToColor(value2);
        stops[index].Color = color;
        definition.Stops = stops;
        return ApplyGradientDefinition(definition, $"渐变控点 {index + 1} 已改色");
    }

    private string AddGradientStop(double value, double value2)
    {
        var definition = ReadCurrentGradientDefinition();
        if (definition.Stops.Count >= 8)
        {
            return "渐变最多支持 8 个控点";
        }

        var stops = definition.Stops.Select(CloneGradientStop).ToList();
        // The value is a percentage, so 25 becomes 0.25 and 150 is clamped to 1.0. The new stop is
        // fully opaque and is appended to the end of the list without sorting.
        var position = (float)Math.Clamp(value / 100.0, 0, 1);
        stops.Add(new Models.GradientColorStop(PackedToColor(value2), position, 1f));
        definition.Stops = stops;
        return ApplyGradientDefinition(definition, "已增加渐变控点");
    }

    private string DeleteGradientStop(double value)
    {
        var definition = ReadCurrentGradientDefinition();
        // Deleting is refused at two stops, so a gradient always keeps at least two.
        if (definition.Stops.Count <= 2)
        {
            return "渐变至少保留 2 个控点";
        }

        var stops = definition.Stops.Select(CloneGradientStop).ToList();
        stops.RemoveAt(Math.Clamp((int)Math.Round(value), 0, stops.Count - 1));
        definition.Stops = stops;
        return ApplyGradientDefinition(definition, "已删除渐变控点");
    }

    private Models.GradientFillDefinition ReadCurrentGradientDefinition()
    {
        try
        {
            // Refreshes the cached properties from the live selection. Any failure here is
            // swallowed, and the previously cached properties are used instead.
            var selection = _ppt.Application.ActiveWindow.Selection;
            _currentObjectProperties = CaptureObjectProperties(selection, Convert.ToInt32(selection.Type));
        }
        catch
        {
        }

        var properties = _currentObjectProperties;
        var stops = (properties?.GradientStops ?? Array.Empty<AdaptiveTouchGradientStop>())
            .Select(stop => new Models.GradientColorStop(HexToColor(stop.Hex), (float)stop.Position, (float)stop.Opacity))
            .ToList();
        // With fewer than two stops, a default gradient is built from the fill color, or the
        // selected color, to white.
        if (stops.Count < 2)
        {
            var source = HexToColor(properties?.FillColorHex ?? _selectedColorHex);
            stops = [new Models.GradientColorStop(source, 0f, 1f), new Models.GradientColorStop(Color.White, 1f, 1f)];
        }

        return new Models.GradientFillDefinition
        {
            Type = properties?.GradientType == "radial" ? "radial" : "linear",
            Angle = (int)Math.Round(properties?.GradientAngle ?? 90),
            Stops = stops
        };
    }

    private string ApplyGradientDefinition(Models.GradientFillDefinition definition, string message)
    {
        StartUndoEntryForContinuousChange();
        var result = _ppt.ApplyGradientToSelection(definition, false);
        Interlocked.Increment(ref _revision);
        // A result with no updated objects means the selection could not take a gradient fill.
        return result.UpdatedObjects <= 0 ? "当前选择不支持渐变填充" : message;
    }

    private static Models.GradientColorStop CloneGradientStop(Models.GradientColorStop stop)
        => new(stop.Color, stop.Position, stop.Opacity);

    private string SetLineEnabled(double value)
    {
        // The value acts as a switch: 0.5 or more turns the line on.
        var enabled = value >= 0.5;
        _ppt.StartNewUndoEntry();
        var count = ForEachSelectedShape((dynamic shape) => shape.Line.Visible = enabled ? MsoTrue : 0);
        Interlocked.Increment(ref _revision);
        return count <= 0 ? "请先选择形状" : enabled ? "线条已开启" : "线条已关闭";
    }

    private string SetLineColor(double value)
    {
        var color = PackedToColor(value);
        var office = ColorToOfficeRgb(color);
        StartUndoEntryForContinuousChange();
        var count = ForEachSelectedShape((dynamic shape) =>
        {
            var line = shape.Line;
            // Setting a color, transparency or weight also forces the line visible.
            line.Visible = MsoTrue;
            line.ForeColor.RGB = office;
        });
        Interlocked.Increment(ref _revision);
        return count <= 0 ? "请先选择形状" : $"线条颜色 #{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    private string SetLineTransparency(double value)
    {
        // A percentage of 40 becomes a transparency of 0.4.
        var percent = Math.Clamp(value, 0, 100);
        StartUndoEntryForContinuousChange();
        var count = ForEachSelectedShape((dynamic shape) =>
        {
            var line = shape.Line;
            line.Visible = MsoTrue;
            line.Transparency = percent / 100.0;
        });
        Interlocked.Increment(ref _revision);
        return count <= 0 ? "请先选择形状" : $"线条透明度 {percent:0}%";
    }

    private string SetLineWeight(double value)
    {
        // The weight is kept between 0.25 and 20 points.
        var weight = Math.Clamp(value, 0.25, 20);
        StartUndoEntryForContinuousChange();
        var count = ForEachSelectedShape((dynamic shape) =>
        {
            var line = shape.Line;
            line.Visible = MsoTrue;
            line.Weight = weight;
        });
        Interlocked.Increment(ref _revision);
        return count <= 0 ? "请先选择形状" : $"线条粗细 {weight:0.##} 磅";
    }
}
