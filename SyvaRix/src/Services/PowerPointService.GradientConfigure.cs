/*
 * Writes a GradientFillDefinition onto a PowerPoint fill. The fill is switched to a preset
 * gradient, its stops are replaced with the definition's stops in position order, and the angle is
 * set for linear gradients. MapThemeFillSlot separately maps a slot name to a theme colour
 * constant. TryConfigureGradient returns false when an unguarded step throws, and by then the fill
 * may already be partly changed.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool TryConfigureGradient(dynamic fill, GradientFillDefinition definition)
    {
        try
        {
            fill.Visible = msoTrue;
            // Only "radial" is matched by name; any other type, including null, produces a linear
            // gradient.
            if (string.Equals(definition.Type, "radial", StringComparison.OrdinalIgnoreCase))
            {
                const int msoGradientFromCenter = 7;
                const int gradientVariant = 1;
                fill.OneColorGradient(msoGradientFromCenter, gradientVariant, 0.5f);
            }
            else
            {
                const int msoGradientHorizontal = 1;
                const int gradientVariant = 1;
                fill.TwoColorGradient(msoGradientHorizontal, gradientVariant);
            }

            dynamic stops = fill.GradientStops;
            int count = Convert.ToInt32(stops.Count);
            // Stops are deleted from the highest index down, so the indexes still to be deleted
            // stay valid. Deletions that throw are ignored, and the stops that survive are counted
            // next and reused instead of new ones being inserted.
            for (int index = count; index >= 1; index--)
            {
                try
                {
                    stops.Delete(index);
                }
                catch
                {
                }
            }

            int remaining = Convert.ToInt32(stops.Count);
            int reused = 0;
            // Stops are applied in ascending position. Example: with remaining = 2 and three
            // definition stops, the first two overwrite the surviving stops and the third is
            // inserted.
            foreach (GradientColorStop stop in definition.Stops.OrderBy(stop => stop.Position))
            {
                // Red is packed into the low byte, green into the next byte and blue into the
                // third. For example, R=255, G=128, B=0 gives 0x0080FF, which is 33023.
                int color = stop.Color.R | (stop.Color.G << 8) | (stop.Color.B << 16);
                float position = Clamp(stop.Position, 0f, 1f);
                // Opacity is turned into transparency after clamping, so an opacity of 0.75
                // becomes a transparency of 0.25, and an opacity above 1 becomes 0.
                float transparency = 1f - Clamp(stop.Opacity, 0f, 1f);
                if (reused < remaining)
                {
                    reused++;
                    dynamic existing = stops.Item(reused);
                    existing.Color.RGB = color;
                    existing.Position = position;
                    try
                    {
                        existing.Transparency = transparency;
                    }
                    catch
                    {
                    }

                    continue;
                }

                try
                {
                    // If the three-argument Insert throws, the stop is inserted with colour and
                    // position only, and transparency is then set on the stop at index Count.
                    stops.Insert(color, position, transparency);
                }
                catch
                {
                    stops.Insert(color, position);
                    try
                    {
                        stops.Item(Convert.ToInt32(stops.Count)).Transparency = transparency;
                    }
                    catch
                    {
                    }
                }
            }

            if (!string.Equals(definition.Type, "radial", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The angle is wrapped into the range from 0 up to 360, including negative
                    // values: -90 % 360 is -90, adding 360 gives 270, and % 360 leaves 270.
                    fill.GradientAngle = ((definition.Angle % 360) + 360) % 360;
                }
                catch
                {
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static int? MapThemeFillSlot(string? slotKey)
    {
        // Matching ignores case and surrounding whitespace, so " Accent1 " maps to the first
        // accent colour. Null input, blank input and unknown keys return null.
        return (slotKey ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "accent1" => msoThemeAccent1,
            "accent2" => msoThemeAccent2,
            "accent3" => msoThemeAccent3,
            "accent4" => msoThemeAccent4,
            "accent5" => msoThemeAccent5,
            "accent6" => msoThemeAccent6,
            "dark1" => msoThemeDark1,
            "light1" => msoThemeLight1,
            "dark2" => msoThemeDark2,
            "light2" => msoThemeLight2,
            _ => null
        };
    }
}
