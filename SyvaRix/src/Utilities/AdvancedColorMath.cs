/*
 * Converts between `System.Drawing.Color`, HSV triples and hex strings. Hue is in degrees and
 * saturation and value run from 0 to 1.
 */
using System.Drawing;
using System.Globalization;

namespace SyvaRix.Utilities;

public static class AdvancedColorMath
{
    public static Color FromHsv(double hue, double saturation, double value, byte alpha = 255)
    {
        // Wraps any hue into [0, 360); for example, -30 becomes 330 and 370 becomes 10.
        hue = ((hue % 360.0) + 360.0) % 360.0;
        saturation = Math.Clamp(saturation, 0, 1);
        value = Math.Clamp(value, 0, 1);
        var chroma = value * saturation;
        // Worked example for FromHsv(30, 1, 1): chroma is 1, secondary is 1 × (1 − |0.5 − 1|) =
        // 0.5 and match is 0. That gives (1, 0.5, 0), which `ToByte` turns into (255, 128, 0).
        var secondary = chroma * (1.0 - Math.Abs((hue / 60.0 % 2.0) - 1.0));
        var match = value - chroma;
        var (red, green, blue) = hue switch
        {
            < 60 => (chroma, secondary, 0.0),
            < 120 => (secondary, chroma, 0.0),
            < 180 => (0.0, chroma, secondary),
            < 240 => (0.0, secondary, chroma),
            < 300 => (secondary, 0.0, chroma),
            _ => (chroma, 0.0, secondary)
        };
        return Color.FromArgb(alpha, ToByte(red + match), ToByte(green + match), ToByte(blue + match));
    }

    public static (double Hue, double Saturation, double Value) ToHsv(Color color)
    {
        var red = color.R / 255.0;
        var green = color.G / 255.0;
        var blue = color.B / 255.0;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var chroma = max - min;
        double hue;
        // Grays have no hue, so hue is 0; black also gets saturation 0 through the `max <= 0`
        // check below.
        if (chroma < 0.000001)
        {
            hue = 0;
        }
        else if (Math.Abs(max - red) < 0.000001)
        {
            // The C# remainder keeps the sign, so this is negative when blue exceeds green; the
            // check below adds 360.
            hue = 60.0 * (((green - blue) / chroma) % 6.0);
        }
        else if (Math.Abs(max - green) < 0.000001)
        {
            hue = 60.0 * (((blue - red) / chroma) + 2.0);
        }
        else
        {
            hue = 60.0 * (((red - green) / chroma) + 4.0);
        }
        if (hue < 0)
        {
            hue += 360;
        }
        return (hue, max <= 0 ? 0 : chroma / max, max);
    }

    public static string ToHex(Color color, bool includeAlpha = false)
    {
        return includeAlpha
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}{color.A:X2}"
            : $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// Accepts 6 or 8 hex digits after trimming spaces and leading `#` characters. Eight digits are
    /// read as RRGGBBAA, matching `ToHex` with alpha; for example, "#FF000080" gives red 255 with
    /// alpha 128.
    /// </summary>
    public static bool TryParseHex(string? value, out Color color)
    {
        color = Color.Empty;
        var text = (value ?? string.Empty).Trim().TrimStart('#');
        if (text.Length is not (6 or 8) ||
            !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed))
        {
            return false;
        }
        color = text.Length == 6
            ? Color.FromArgb(255, (int)((parsed >> 16) & 255), (int)((parsed >> 8) & 255), (int)(parsed & 255))
            : Color.FromArgb((int)(parsed & 255), (int)((parsed >> 24) & 255), (int)((parsed >> 16) & 255), (int)((parsed >> 8) & 255));
        return true;
    }

    /// <summary>
    /// Rounds the 0–1 channel to 0–255 and clamps overflow; 0.5 gives 127.5, which `Math.Round`
    /// takes to 128.
    /// </summary>
    private static int ToByte(double channel) => Math.Clamp((int)Math.Round(channel * 255.0), 0, 255);
}
