/*
 * Handles fill commands for the current PowerPoint selection: solid colour, fill transparency,
 * solid/linear/radial switching, gradient stop position, gradient angle, per-stop transparency and
 * gradient reversal. Gradient edits read the current definition from the shape fill or the text,
 * change a copy whose stops are cloned, and write it back through ApplyGradientDefinition or
 * ApplyTextGradientDefinition together with a status string. Slider-style setters call
 * StartUndoEntryForContinuousChange before writing and then increment _revision with Interlocked.
 * Each method returns a status message for the user.
 */
using System.Drawing;
using SyvaRix.Models;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    /// <summary>
    /// Builds a per-presentation key from the COM FullName. It falls back to Name when FullName is
    /// blank or throws, and returns an empty string when both reads fail.
    /// </summary>
    private static string GetPresentationColorKey(dynamic presentation)
    {
        dynamic ppt = presentation;
        try
        {
            var key = Convert.ToString(ppt.FullName) ?? string.Empty;
            // A whitespace-only FullName is treated like a failed read and falls through to Name.
            if (!string.IsNullOrWhiteSpace(key))
                return key;
        }
        catch
        {
        }

        try
        {
            return Convert.ToString(ppt.Name) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The value is a packed 0xRRGGBB number. Alpha comes from the current object's
    /// FillTransparency percent, so 30 gives 0.3 and an alpha argument of 0.7. When no object is
    /// updated, the method returns early and leaves _selectedColorHex and _revision unchanged.
    /// </summary>
    private string SetFillColor(double value)
    {
        var color = PackedToColor(value);
        var transparency = Math.Clamp((_currentObjectProperties?.FillTransparency ?? 0) / 100.0, 0.0, 1.0);
        StartUndoEntryForContinuousChange();
        var result = _ppt.ApplyRgbColorToSelection(color, (float)(1.0 - transparency), false);
        if (result.UpdatedObjects < 1)
            return "当前选择不支持形状填充";
        // The colour is stored as #RRGGBB, so R=255, G=128, B=0 becomes "#FF8000". SetFillType
        // reuses it as a fallback.
        _selectedColorHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        Interlocked.Increment(ref _revision);
        return "填充颜色 " + _selectedColorHex;
    }

    /// <summary>
    /// The percent is clamped to 0–100 and written both to the whole fill and to every gradient
    /// stop. Each write has its own try block, so a solid fill with no usable stops still receives
    /// the overall transparency.
    /// </summary>
    private string SetFillTransparency(double value)
    {
        var percent = Math.Clamp(value, 0.0, 100.0);
        StartUndoEntryForContinuousChange();
        var changed = ForEachSelectedShape(shape =>
        {
            dynamic fill = shape.Fill;
            // The fill is made visible first, so the transparency applies to a fill that actually
            // shows.
            try { fill.Visible = MsoTrue; } catch { }
            try { fill.Transparency = percent / 100.0; } catch { }
            try
            {
                dynamic stops = fill.GradientStops;
                var count = (int)Convert.ToInt32(stops.Count);
                // GradientStops is a 1-based COM collection, so the loop runs from 1 to Count
                // inclusive.
                for (var index = 1; index <= count; index++)
                    stops.Item(index).Transparency = percent / 100.0;
            }
            catch
            {
            }
        });
        Interlocked.Increment(ref _revision);
        return changed > 0 ? $"填充透明度 {percent:0}%" : "请先选择形状";
    }

    /// <summary>
    /// Values below 0.5 select solid fill, values from 0.5 up to 1.5 select linear, and 1.5 or more
    /// select radial. For example, 1.0 gives linear and 2.0 gives radial. Solid fill re-applies the
    /// current fill hex, or the last chosen colour if there is none, through SetFillColor.
    /// </summary>
    private string SetFillType(double value)
    {
        if (value < 0.5)
        {
            var hex = _currentObjectProperties?.FillColorHex ?? _selectedColorHex;
            return SetFillColor(HexToPacked(hex));
        }
        var definition = ReadCurrentGradientDefinition();
        definition.Type = value >= 1.5 ? "radial" : "linear";
        return ApplyGradientDefinition(definition, definition.Type == "radial" ? "径向渐变" : "线性渐变");
    }

    private string UpdateGradientStopPosition(double value, double value2)
    {
        var definition = ReadCurrentGradientDefinition();
        // The index is rounded and clamped to the existing stops, and value2 is read as a percent.
        // For example, with three stops, value 1.6 and value2 45 move stop index 2 to position
        // 0.45, and the status shows "3".
        var index = Math.Clamp((int)Math.Round(value), 0, definition.Stops.Count - 1);
        // The stops are cloned so the definition that was read is not changed in place.
        var stops = definition.Stops.Select(CloneGradientStop).ToList();
        stops[index].Position = (float)Math.Clamp(value2 / 100.0, 0.0, 1.0);
        definition.Stops = stops;
        return ApplyGradientDefinition(definition, $"渐变控点 {index + 1} 已移动");
    }

    private string SetGradientAngle(double value)
    {
        var definition = ReadCurrentGradientDefinition();
        // A radial gradient returns at this point without applying anything.
        if (definition.Type == "radial")
            return "径向渐变不使用方向角度";
        // The angle is wrapped into the 0–360 range before rounding. For example, -30 becomes 330
        // and 725 becomes 5.
        definition.Angle = (int)Math.Round((value % 360 + 360) % 360);
        return ApplyGradientDefinition(definition, $"渐变角度 {definition.Angle}°");
    }

    /// <summary>
    /// Returns a new definition in which one stop's opacity is set to 1 − percent/100. For example,
    /// percent 25 gives an opacity of 0.75. The index is rounded and clamped. An empty stop list is
    /// returned as an unchanged copy.
    /// </summary>
    internal static GradientFillDefinition WithStopTransparency(
        GradientFillDefinition source,
        double index,
        double percent)
    {
        var stops = source.Stops.Select(CloneGradientStop).ToList();
        if (stops.Count > 0)
            stops[Math.Clamp((int)Math.Round(index), 0, stops.Count - 1)].Opacity = (float)(1.0 - Math.Clamp(percent, 0.0, 100.0) / 100.0);
        return new GradientFillDefinition { Type = source.Type, Angle = source.Angle, Stops = stops };
    }

    /// <summary>
    /// Mirrors every position p to 1 − p and keeps each stop's colour and opacity. It then re-sorts
    /// the stops, so stops at 0, 0.3 and 1 end up at 0, 0.7 and 1 with their colours in reverse
    /// order.
    /// </summary>
    internal static GradientFillDefinition ReversedGradient(GradientFillDefinition source)
    {
        var stops = source.Stops
            .Select(stop => new GradientColorStop(stop.Color, 1f - stop.Position, stop.Opacity))
            .OrderBy(stop => stop.Position)
            .ToList();
        return new GradientFillDefinition { Type = source.Type, Angle = source.Angle, Stops = stops };
    }

    private string SetGradientStopTransparency(double index, double percent, bool text)
    {
        // The text flag chooses whether the text gradient or the shape-fill gradient is read and
        // later applied. The same flag governs both steps, so the read and the write always use
        // the same side.
        var source = text ? ReadCurrentTextGradientDefinition() : ReadCurrentGradientDefinition();
        var definition = WithStopTransparency(source, index, percent);
        var status = $"渐变光圈透明度 {Math.Clamp(percent, 0, 100):0}%";
        return text ? ApplyTextGradientDefinition(definition, status) : ApplyGradientDefinition(definition, status);
    }

    private string ReverseGradient(bool text)
    {
        var source = text ? ReadCurrentTextGradientDefinition() : ReadCurrentGradientDefinition();
        var definition = ReversedGradient(source);
        return text ? ApplyTextGradientDefinition(definition, "已反转文字渐变") : ApplyGradientDefinition(definition, "已反转渐变");
    }
}
