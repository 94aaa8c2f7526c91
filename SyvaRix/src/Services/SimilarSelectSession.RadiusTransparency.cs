/*
 * Reads a shape's corner radius and overall transparency through late-bound calls, returning null
 * when a value can't be read, and holds init-only style properties with non-null defaults.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;

namespace SyvaRix.Services;

public sealed partial class SimilarSelectSession
{
    private sealed partial class FeatureModel
    {
        private static double? ReadRadius(dynamic shape, double width, double height)
        {
            try
            {
                // The first adjustment is a fraction of the shorter side: width 100, height 40 and
                // value 0.25 give 40 × 0.25 = 10.
                var value = Convert.ToDouble(shape.Adjustments.Item(1));
                if (value <= 0) return null;
                return Math.Min(width, height) * value;
            }
            catch { return null; }
        }

        private static double? ReadOverallTransparency(dynamic shape)
        {
            // The shape's own transparency takes precedence; the picture format's is the fallback.
            if (TryRead(() => shape.Transparency, out var direct)) return direct;
            if (TryRead(() => shape.PictureFormat.Transparency, out var picture)) return picture;
            return null;
        }

        public string StrokeDash { get; init; } = string.Empty;
        public ShadowModel Shadow { get; init; } = ShadowModel.None;
        public FontModel Font { get; init; } = FontModel.None;
        public StructureModel Structure { get; init; } = StructureModel.Empty;
    }
}
