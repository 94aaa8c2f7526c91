/*
 * Holds the per-shape feature record and the small helpers the similar-select engine builds on.
 * These cover mode names, the feature groups each mode needs read, display labels and the empty
 * result. They also cover COM release, failure-tolerant value readers and tolerance comparisons. A
 * mode name goes through NormalizeMode first, so FeaturesForMode and Label only see canonical
 * spellings. The readers turn any read failure into null or a fallback, and the nullable
 * comparisons then treat null as a missing channel.
 */
using System;
using System.Runtime.InteropServices;

namespace AlvoMex.PptAddIn.Core
{
    internal sealed partial class SimilarSelectEngine
    {
        /// <summary>
        /// What one shape looked like when it was read. Nullable members stay null when the shape
        /// has no such channel or the read failed.
        /// </summary>
        private sealed partial class ShapeFeature
        {
            public int Id;
            public string Name;
            public string Kind;
            public int NativeShapeType;
            public int PlaceholderRole;
            public double Left;
            public double Top;
            public double Width;
            public double Height;
            /// <summary>
            /// Colors are packed RGB ints with red in the low byte, as ColorClose unpacks them.
            /// </summary>
            public int? FillColor;
            public double? FillTransparency;
            public bool HasStroke;
            public int? StrokeColor;
            public double? StrokeWidth;
            public string StrokeDash;
            public double? StrokeTransparency;
            public double? OverallTransparency;
            public double? Radius;
            public bool HasText;
            public int? TextColor;
            public string FontName;
            public double FontSize;
            public bool FontBold;
            public bool FontItalic;
            public int TextAlignment;
            public bool HasShadow;
            public int? ShadowColor;
            public double? ShadowBlur;
            public double? ShadowDistance;
            public int ChildCount;
            public string Structure;
        }

        /// <summary>
        /// NormalizeMode returns these exact strings, and FeaturesForMode and Label switch on them,
        /// so a new mode needs an entry here and in both switches.
        /// </summary>
        private static readonly string[] KnownModes =
        {
            "auto", "smart", "sameType", "sameStyle", "sameColor", "sameSize", "sameWidth", "sameHeight",
            "sameRadius", "sameStroke", "sameShadow", "sameOpacity", "sameFont", "sameTextLevel",
            "samePositionPattern", "sameStructure"
        };

        /// <summary>
        /// Matches a mode name case-insensitively and returns its canonical spelling; anything
        /// unknown, blank included, becomes "smart".
        /// </summary>
        private static string NormalizeMode(string mode)
        {
            // A null mode becomes empty, which matches nothing and so falls to "smart". For
            // example, " SameColor " returns "sameColor".
            string trimmed = (mode ?? string.Empty).Trim();
            foreach (string known in KnownModes)
            {
                if (string.Equals(known, trimmed, StringComparison.OrdinalIgnoreCase)) return known;
            }
            return "smart";
        }

        /// <summary>
        /// Reads only the feature groups the mode compares; the automatic modes compare them all.
        /// </summary>
        private static ShapeReadFeatures FeaturesForMode(string mode)
        {
            // The style group used by sameStyle, sameStructure and the automatic modes.
            const ShapeReadFeatures Style = ShapeReadFeatures.Fill | ShapeReadFeatures.Stroke | ShapeReadFeatures.Radius | ShapeReadFeatures.Text;
            switch (mode)
            {
                // sameColor also reads text, where TextColor is kept.
                case "sameColor": return ShapeReadFeatures.Fill | ShapeReadFeatures.Stroke | ShapeReadFeatures.Text;
                case "sameRadius": return ShapeReadFeatures.Radius;
                case "sameStroke": return ShapeReadFeatures.Stroke;
                case "sameShadow": return ShapeReadFeatures.Shadow;
                case "sameOpacity": return ShapeReadFeatures.Fill | ShapeReadFeatures.Stroke | ShapeReadFeatures.Opacity;
                case "sameFont":
                case "sameTextLevel": return ShapeReadFeatures.Text;
                case "sameStyle": return Style;
                case "sameStructure": return Style | ShapeReadFeatures.Structure;
                case "auto":
                // auto and smart read every group named in this switch.
                case "smart": return Style | ShapeReadFeatures.Shadow | ShapeReadFeatures.Opacity | ShapeReadFeatures.Structure;
                // sameType, sameSize, sameWidth, sameHeight and samePositionPattern get None here.
                default: return ShapeReadFeatures.None;
            }
        }

        private static string Label(string mode)
        {
            switch (mode)
            {
                case "sameType": return "同类型";
                case "sameStyle": return "同样式";
                case "sameColor": return "同颜色";
                case "sameSize": return "同尺寸";
                case "sameWidth": return "同宽度";
                case "sameHeight": return "同高度";
                case "sameRadius": return "同圆角";
                case "sameStroke": return "同描边";
                case "sameShadow": return "同阴影";
                case "sameOpacity": return "同透明度";
                case "sameFont": return "同字体";
                case "sameTextLevel": return "同层级文本";
                case "samePositionPattern": return "同位置规律";
                case "sameStructure": return "同结构";
                // auto, smart and any unknown mode share this label.
                default: return "智能相似";
            }
        }

        private static SimilarSelectResult Empty(string message)
        {
            // A failed result carries its message in Label, with Mode empty and Count zero.
            return new SimilarSelectResult { Success = false, FoundSimilar = false, Count = 0, Mode = string.Empty, Label = message };
        }

        private static void ReleaseCom(object value)
        {
            // Releasing is best effort: any failure is swallowed, so cleanup cannot replace the
            // caller's result.
            try
            {
                if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
            }
            catch
            {
            }
        }

        private static int ReadInt(Func<object> read, int fallback)
        {
            return ReadIntNullable(read) ?? fallback;
        }

        private static int? ReadIntNullable(Func<object> read)
        {
            try
            {
                object value = read();
                // Convert.ToInt32 rounds a double to the nearest even integer, so 2.5 becomes 2.
                // Text that cannot be converted throws and becomes null, as does a failing read.
                return value == null ? (int?)null : Convert.ToInt32(value);
            }
            catch
            {
                return null;
            }
        }

        private static double ReadDouble(Func<object> read, double fallback)
        {
            return ReadDoubleNullable(read) ?? fallback;
        }

        private static double? ReadDoubleNullable(Func<object> read)
        {
            try
            {
                object value = read();
                // A null value and a failing read both give null, which ReadDouble replaces with
                // its fallback.
                return value == null ? (double?)null : Convert.ToDouble(value);
            }
            catch
            {
                return null;
            }
        }

        private static string ReadString(Func<object> read)
        {
            try
            {
                // A null value converts to an empty string; a failing read also gives an empty
                // string.
                return Convert.ToString(read()) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The difference relative to the larger magnitude; near zero it falls back to the absolute
        /// difference so two tiny values do not look far apart.
        /// </summary>
        private static double RelativeDiff(double a, double b)
        {
            // Example: 100 and 90 give 10 / 100 = 0.1. For 0.0005 and 0 the larger magnitude is
            // under 0.001, so the absolute 0.0005 is returned.
            double maximum = Math.Max(Math.Abs(a), Math.Abs(b));
            return maximum <= 0.001 ? Math.Abs(a - b) : Math.Abs(a - b) / maximum;
        }

        /// <summary>
        /// Both colors must be known; they are close when their RGB distance is within tolerance.
        /// </summary>
        private static bool ColorClose(int? a, int? b, int tolerance)
        {
            if (!a.HasValue || !b.HasValue) return false;
            // Red is bits 0–7, green 8–15 and blue 16–23. Example: 0x0000FF and 0x0000F0 differ by
            // 15 in red only, a distance of 15, so they are close at tolerance 15.
            int dr = (a.Value & 0xFF) - (b.Value & 0xFF);
            int dg = ((a.Value >> 8) & 0xFF) - ((b.Value >> 8) & 0xFF);
            int db = ((a.Value >> 16) & 0xFF) - ((b.Value >> 16) & 0xFF);
            return Math.Sqrt(dr * dr + dg * dg + db * db) <= tolerance;
        }

        /// <summary>
        /// Two missing values agree; one missing value does not. Known values agree within either
        /// the absolute or the relative tolerance.
        /// </summary>
        private static bool SameNullable(double? a, double? b, double absoluteTolerance, double relativeTolerance)
        {
            if (!a.HasValue || !b.HasValue) return a.HasValue == b.HasValue;
            // Example: 100 and 104 with absolute tolerance 1 and relative tolerance 0.05 fail the
            // absolute test but agree through 4 / 104 ≈ 0.038.
            return Math.Abs(a.Value - b.Value) <= absoluteTolerance || RelativeDiff(a.Value, b.Value) <= relativeTolerance;
        }

        private static bool Close(double? a, double? b, double tolerance)
        {
            if (!a.HasValue || !b.HasValue) return a.HasValue == b.HasValue;
            // Like SameNullable but with the absolute tolerance only: two nulls agree, and one
            // null fails.
            return Math.Abs(a.Value - b.Value) <= tolerance;
        }
    }
}
