/*
 * Shared helpers for the session: writing space after paragraphs, measuring a text range,
 * clamping, and choosing text-only scaling. ShapeSnapshot holds one shape's geometry, text
 * measures and first adjustment as read at capture time. The step methods use these as their
 * baseline, and RestoreGeometry writes the geometry back.
 */
using System;
using System.Collections.Generic;

namespace SyvaRix.Services
{
    public sealed partial class KScaleSession
    {
        /// <summary>
        /// Tries TextFrame2 first and then TextFrame, and returns false when both throw.
        /// </summary>
        private static bool ApplyParagraphAfterSpacing(object shape, double value)
        {
            try
            {
                ((dynamic)shape).TextFrame2.TextRange.ParagraphFormat.SpaceAfter = value;
                return true;
            }
            catch
            {
                // Ignore and try the compatibility property path.
            }

            try
            {
                ((dynamic)shape).TextFrame.TextRange.ParagraphFormat.SpaceAfter = value;
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Uses Length when it is positive; otherwise the text length without trailing CR and LF,
        /// so "Hi\r" gives 2, and 0 if both reads fail.
        /// </summary>
        private static int TextRangeLength(object range)
        {
            try
            {
                var length = Convert.ToInt32(((dynamic)range).Length);
                if (length > 0)
                {
                    return length;
                }
            }
            catch
            {
                // Ignore and try text-length fallback.
            }

            try
            {
                var text = Convert.ToString(((dynamic)range).Text) ?? string.Empty;
                return Math.Max(0, text.TrimEnd('\r', '\n').Length);
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// When min exceeds max this returns min instead of throwing as Math.Clamp does.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        internal static bool ShouldUseTextOnlyScaling(int shapeType, bool hasTextFrame, bool hasText, bool hasVisibleFill)
        {
            // Text-only scaling applies only to a shape that is not a group and has a text frame
            // and text but no visible fill. A filled rectangle with text gives false.
            return shapeType != msoGroup && hasTextFrame && hasText && !hasVisibleFill;
        }

        private sealed partial class ShapeSnapshot
        {
            public required dynamic Shape { get; init; }
            public double Left { get; init; }
            public double Top { get; init; }
            public double Width { get; init; }
            public double Height { get; init; }
            public bool HasText { get; init; }
            public bool IsGroup { get; init; }
            public bool IsTextBox { get; init; }
            public bool UseTextOnlyScaling { get; init; }
            public bool IsRoundedRectangle { get; init; }
            public double FontSize { get; init; }
            public required IReadOnlyList<TextScaleTarget> TextScaleTargets { get; init; }
            public double CharacterSpacing { get; init; }
            public double LineSpacing { get; init; }
            public double LineSpacingMultiple { get; init; }
            public double ParagraphAfterSpacing { get; init; }
            /// <summary>
            /// Null means no first adjustment was captured, and the rounded-corner step skips such
            /// shapes.
            /// </summary>
            public double? Adjustment1 { get; init; }

            /// <summary>
            /// The four writes share one try, so a failed write skips the ones after it without any
            /// error.
            /// </summary>
            public void RestoreGeometry()
            {
                try
                {
                    ((dynamic)Shape).Width = Width;
                    ((dynamic)Shape).Height = Height;
                    ((dynamic)Shape).Left = Left;
                    ((dynamic)Shape).Top = Top;
                }
                catch
                {
                    // Ignore.
                }
            }
        }
    }
}
