/*
 * Edits the shadow offset and the text fill of the current selection, solid or gradient, in answer
 * to touch commands. Each gradient command reads the live text gradient through
 * ReadCurrentTextGradientDefinition and changes the stops, type or angle, building a new stop list
 * for stop edits. ApplyTextGradientDefinition then writes the result back: it opens an undo entry,
 * applies it through _ppt and raises the revision. Values arrive as doubles: stop indices are
 * rounded and clamped, positions are percentages, and colours are packed values converted by
 * PackedToColor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using SyvaRix.Models;


namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    /// <summary>
    /// For each selected shape, the shadow is made visible and its offset is turned into a distance
    /// and an angle. The given parts replace these, distance is clamped to 0..100, and the result
    /// is written back as OffsetX and OffsetY. Offset (3, 4) is distance 5 at about 53.13°. Calling
    /// with angle -90 and no distance gives angle 270, keeps distance 5, and sets the offset to
    /// about (0, -5).
    /// </summary>
    private string SetShadowVector(double? angle, double? distance)
    {
        StartUndoEntryForContinuousChange();
        int count = ForEachSelectedShape(shape =>
        {
            dynamic shadow = ((dynamic)shape).Shadow;
            shadow.Visible = MsoTrue;
            double ox = TryReadDouble(() => Convert.ToDouble(shadow.OffsetX), 8);
            double oy = TryReadDouble(() => Convert.ToDouble(shadow.OffsetY), 8);
            double currentDistance = Math.Sqrt(ox * ox + oy * oy);
            // Atan2 returns -180..180; adding 360 and taking the remainder maps that into 0..360.
            double currentAngle = ((Math.Atan2(oy, ox) * 180d / Math.PI) + 360d) % 360d;
            double targetAngle = ((angle ?? currentAngle) % 360d + 360d) % 360d;
            double targetDistance = Math.Clamp(distance ?? currentDistance, 0d, 100d);
            double rad = targetAngle * Math.PI / 180d;
            shadow.OffsetX = Math.Cos(rad) * targetDistance;
            shadow.OffsetY = Math.Sin(rad) * targetDistance;
        });
        // The revision rises even when no shape was changed.
        Interlocked.Increment(ref _revision);
        return count > 0 ? "阴影方向已更新" : "请先选择形状";
    }

    private string SetTextColor(double value)
    {
        Color color = PackedToColor(value);
        StartUndoEntryForContinuousChange();
        var result = _ppt.ApplyRgbTextFillToSelection(color, 1f);
        Interlocked.Increment(ref _revision);
        // The colour is shown as six upper-case hex digits, e.g. R 255, G 128, B 0 as #FF8000, but
        // only when at least one object was updated.
        return result.UpdatedObjects > 0
            ? $"字体颜色 #{color.R:X2}{color.G:X2}{color.B:X2}"
            : "当前选择不包含文字";
    }

    private string SetTextFillType(double value)
    {
        // value picks the fill type. Below 0.5 is solid, using the text fill colour, else the font
        // colour, else white. From 0.5 to below 1.5 is linear, and 1.5 and above is radial; both
        // keep the current stops and angle.
        if (value < 0.5)
        {
            return SetTextColor(HexToPacked(_currentObjectProperties?.TextFillColorHex ?? _currentObjectProperties?.FontColorHex ?? "#FFFFFF"));
        }

        GradientFillDefinition definition = ReadCurrentTextGradientDefinition();
        definition.Type = value >= 1.5 ? "radial" : "linear";
        return ApplyTextGradientDefinition(definition, definition.Type == "radial" ? "文字径向渐变" : "文字线性渐变");
    }

    private string UpdateTextGradientStopPosition(double value, double value2)
    {
        var definition = ReadCurrentTextGradientDefinition();
        // The stop index is rounded and clamped to the existing stops, so 5.4 on three stops picks
        // index 2. value2 is a percentage: 40 becomes position 0.4, clamped to 0..1.
        int i = Math.Clamp((int)Math.Round(value), 0, definition.Stops.Count - 1);
        var stops = definition.Stops.Select(CloneGradientStop).ToList();
        stops[i].Position = (float)Math.Clamp(value2 / 100d, 0d, 1d);
        definition.Stops = stops;
        return ApplyTextGradientDefinition(definition, $"文字渐变控点 {i + 1} 已移动");
    }

    private string SetTextGradientAngle(double value)
    {
        var definition = ReadCurrentTextGradientDefinition();
        // Radial gradients are left unchanged and a notice is returned.
        if (definition.Type == "radial")
            return "径向渐变不使用方向角度";
        // Any angle is wrapped into 0..360 and rounded: -30 becomes 330, and 725.4 becomes 5.
        definition.Angle = (int)Math.Round(((value % 360) + 360) % 360);
        return ApplyTextGradientDefinition(definition, $"文字渐变角度 {definition.Angle}°");
    }

    private string UpdateTextGradientStopColor(double value, double value2)
    {
        var definition = ReadCurrentTextGradientDefinition();
        int i = Math.Clamp((int)Math.Round(value), 0, definition.Stops.Count - 1);
        var stops = definition.Stops.Select(CloneGradientStop).ToList();
        stops[i].Color = PackedToColor(value2);
        definition.Stops = stops;
        return ApplyTextGradientDefinition(definition, $"文字渐变控点 {i + 1} 已改色");
    }

    private string AddTextGradientStop(double value, double value2)
    {
        var definition = ReadCurrentTextGradientDefinition();
        // A gradient can have at most 8 stops. The new stop is fully opaque, sits value percent
        // along the gradient and takes colour value2.
        if (definition.Stops.Count >= 8)
            return "文字渐变最多支持 8 个控点";
        var stops = definition.Stops.Select(CloneGradientStop).ToList();
        stops.Add(new GradientColorStop(PackedToColor(value2), (float)Math.Clamp(value / 100d, 0d, 1d), 1f));
        definition.Stops = stops;
        return ApplyTextGradientDefinition(definition, "已增加文字渐变控点");
    }

    private string DeleteTextGradientStop(double value)
    {
        var definition = ReadCurrentTextGradientDefinition();
        // At least 2 stops must remain; the index is rounded and clamped as in the other stop
        // edits.
        if (definition.Stops.Count <= 2)
            return "文字渐变至少保留 2 个控点";
        var stops = definition.Stops.Select(CloneGradientStop).ToList();
        stops.RemoveAt(Math.Clamp((int)Math.Round(value), 0, stops.Count - 1));
        definition.Stops = stops;
        return ApplyTextGradientDefinition(definition, "已删除文字渐变控点");
    }

    private GradientFillDefinition ReadCurrentTextGradientDefinition()
    {
        try
        {
            // Rereads the properties from the live selection so edits start from what is on the
            // slide. If that fails, the last captured properties are used.
            dynamic selection = _ppt.Application.ActiveWindow.Selection;
            _currentObjectProperties = CaptureObjectProperties(selection, Convert.ToInt32(selection.Type));
        }
        catch
        {
        }

        var properties = _currentObjectProperties;
        var stops = (properties?.TextGradientStops ?? Array.Empty<AdaptiveTouchGradientStop>())
            .Select(stop => new GradientColorStop(HexToColor(stop.Hex), (float)stop.Position, (float)stop.Opacity))
            .ToList();
        // With fewer than two stops, a default gradient is built: the text fill colour (or font
        // colour, or white) at 0, and white at 1.
        if (stops.Count < 2)
        {
            Color color = HexToColor(properties?.TextFillColorHex ?? properties?.FontColorHex ?? "#FFFFFF");
            stops = new List<GradientColorStop>
            {
                new(color, 0f, 1f),
                new(Color.White, 1f, 1f)
            };
        }

        // Any type other than radial becomes linear, and a missing angle defaults to 90.
        return new GradientFillDefinition
        {
            Type = properties?.TextGradientType == "radial"
                ? "radial"
                : "linear",
            Angle = (int)Math.Round(properties?.TextGradientAngle ?? 90d),
            Stops = stops
        };
    }

    private string ApplyTextGradientDefinition(GradientFillDefinition definition, string message)
    {
        StartUndoEntryForContinuousChange();
        ThemeFillResult result = _ppt.ApplyTextGradientToSelection(definition);
        Interlocked.Increment(ref _revision);
        // The given message is returned only when at least one object was updated.
        return result.UpdatedObjects > 0 ? message : "当前选择不支持文字渐变";
    }
}
