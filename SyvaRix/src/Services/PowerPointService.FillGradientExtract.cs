/*
 * Turns a visible PowerPoint gradient fill into a GradientFillDefinition and adds it to a list the
 * caller owns. A fill is skipped if it is not a gradient, has fewer than two readable stops, or
 * repeats a definition already collected. The signatures set is shared across calls together with
 * the list, so duplicates are detected by content and not by object.
 */
using System.Drawing;
using System.Globalization;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    // ===================================================================
    // Helpers: gradient extraction from PowerPoint Fill objects
    // ===================================================================

    private static void CollectGradient(dynamic fill, List<GradientFillDefinition> gradients, HashSet<string> signatures, int maximum)
    {
        // Once the list holds maximum definitions, no further COM reads are made.
        if (gradients.Count >= maximum)
        {
            return;
        }

        GradientFillDefinition? definition = null;
        dynamic? stops = null;
        try
        {
            if (Convert.ToInt32(fill.Visible) == msoFalse || Convert.ToInt32(fill.Type) != msoFillGradient)
            {
                return;
            }
            stops = fill.GradientStops;
            // At most the first 8 stops are read.
            int count = Math.Min(8, Convert.ToInt32(stops.Count));
            if (count < 2)
            {
                return;
            }

            var list = new List<GradientColorStop>(count);
            for (int i = 1; i <= count; i += 1)
            {
                dynamic? stop = null;
                try
                {
                    stop = stops.Item(i);
                    int rgb = Convert.ToInt32(stop.Color.RGB);
                    // The COM RGB value keeps red in the low byte, so the bytes are taken from low
                    // to high as red, green and blue.
                    var color = Color.FromArgb(rgb & 0xFF, (rgb >> 8) & 0xFF, (rgb >> 16) & 0xFF);
                    float position = Math.Max(0f, Math.Min(1f, Convert.ToSingle(stop.Position)));
                    float transparency = 0;
                    try
                    {
                        transparency = Math.Max(0f, Math.Min(1f, Convert.ToSingle(stop.Transparency)));
                    }
                    catch
                    {
                        // Ignore unsupported transparency.
                    }

                    // Opacity is the inverse of the clamped transparency; for example,
                    // transparency 0.25 gives opacity 0.75.
                    list.Add(new GradientColorStop(color, position, 1 - transparency));
                }
                catch
                {
                    // Ignore malformed stop.
                }
                finally
                {
                    ReleaseComReference(stop);
                }
            }

            // Skipped stops can leave fewer than two usable ones, and that is not treated as a
            // gradient.
            if (list.Count < 2)
            {
                return;
            }

            int gradientStyle = msoGradientHorizontal;
            try
            {
                gradientStyle = Convert.ToInt32(fill.GradientStyle);
            }
            catch
            {
                // Ignore missing gradient style.
            }

            int angle = 90;
            try
            {
                angle = (int)Math.Round(Convert.ToDouble(fill.GradientAngle));
            }
            catch
            {
                // Ignore unsupported angle.
            }

            // Gradient styles 5, 6 and 7 become radial and every other style becomes linear. The
            // angle is folded into 0..359, so -45 becomes (-45 + 360) % 360 = 315. Stops are
            // stored sorted by position.
            definition = new GradientFillDefinition
                {
                    Type = gradientStyle is 5 or 6 or 7 ? "radial" : "linear",
                    Angle = ((angle % 360) + 360) % 360,
                    Stops = list.OrderBy(item => item.Position).ToArray(),
                }
;
        }
        catch
        {
            // Ignore unsupported fill.
        }
        finally
        {
            ReleaseComReference(stops);
        }

        if (definition == null)
        {
            return;
        }

        // The signature joins the type, the angle and each stop as ARGB hex, position and opacity
        // rounded to three decimals, so fills that differ only below that precision count as
        // duplicates.
        string signature = string.Join("|", [
            definition.Type,
            definition.Angle.ToString(CultureInfo.InvariantCulture),
            string.Join(";", definition.Stops.Select(stop => $"{stop.Color.ToArgb():X8}:{stop.Position:F3}:{stop.Opacity:F3}")),
        ]);
        if (!signatures.Add(signature))
        {
            return;
        }

        gradients.Add(definition);
    }
}
