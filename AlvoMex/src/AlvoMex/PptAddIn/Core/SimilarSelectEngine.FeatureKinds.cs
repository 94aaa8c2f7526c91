/*
 * Classifies presentation shapes and packs what was read from them into a comparable descriptor. A
 * numeric shape type and whether the shape has text map to a kind string in ReadKind, and
 * ReadFamily maps that string to a SimilarShapeFamily inside ToDescriptor. Each ReadKind result is
 * either a ReadFamily case or "shape", which falls to the default. The ShapeReadFeatures flags
 * name the groups of properties that can be read, and HasFeature tests a combination of them.
 */
using System;
using AlvoMex.Shared;

namespace AlvoMex.PptAddIn.Core
{
    internal sealed partial class SimilarSelectEngine
    {
        /// <summary>
        /// Each member is a distinct power of two, so several features can be combined with bitwise
        /// OR into one value.
        /// </summary>
        [Flags]
        private enum ShapeReadFeatures
        {
            None = 0,
            Fill = 1,
            Stroke = 2,
            Text = 4,
            Radius = 8,
            Shadow = 16,
            Opacity = 32,
            Structure = 64
        }

        private sealed partial class ShapeFeature
        {
            private static bool HasFeature(
                ShapeReadFeatures value,
                ShapeReadFeatures feature
            )
            {
                // Every bit of feature must be set in value, so a combined feature passes only if
                // all of its parts are present; passing None always returns true.
                return (value & feature) == feature;
            }

            private static bool IsKnownType(int type)
            {
                // Any type code other than these eleven constants returns false.
                return type == TypeGraphic
                    || type == TypeFreeform
                    || type == TypeLine
                    || type == TypeGroup
                    || type == TypeChart
                    || type == TypeAutoShape
                    || type == TypeTextBox
                    || type == TypePicture
                    || type == TypeLinkedPicture
                    || type == TypePlaceholder
                    || type == TypeTable;
            }

            public SimilarShapeDescriptor ToDescriptor()
            {
                // Transparencies are nulled when the fill colour is absent or there is no stroke,
                // and a null font name or structure becomes an empty string.
                return new SimilarShapeDescriptor
                {
                    Family = ReadFamily(Kind),
                    NativeShapeType = NativeShapeType,
                    PlaceholderRole = PlaceholderRole,
                    Left = Left,
                    Top = Top,
                    Width = Width,
                    Height = Height,
                    FillColor = FillColor,
                    StrokeColor = StrokeColor,
                    TextColor = TextColor,
                    HasStroke = HasStroke,
                    StrokeWidth = StrokeWidth,
                    Radius = Radius,
                    FillTransparency = FillColor.HasValue ? FillTransparency : null,
                    StrokeTransparency = HasStroke ? StrokeTransparency : null,
                    OverallTransparency = OverallTransparency,
                    HasShadow = HasShadow,
                    ShadowColor = ShadowColor,
                    HasText = HasText,
                    FontName = FontName ?? string.Empty,
                    FontSize = FontSize,
                    FontBold = FontBold,
                    FontItalic = FontItalic,
                    TextAlignment = TextAlignment,
                    ChildCount = ChildCount,
                    StructureSignature = Structure ?? string.Empty
                };
            }

            private static SimilarShapeFamily ReadFamily(string kind)
            {
                // Any kind not listed here, including "shape" and null, yields Shape.
                switch (kind)
                {
                    case "text": return SimilarShapeFamily.Text;
                    case "image": return SimilarShapeFamily.Image;
                    case "svg": return SimilarShapeFamily.Svg;
                    case "line": return SimilarShapeFamily.Line;
                    case "group": return SimilarShapeFamily.Group;
                    case "table": return SimilarShapeFamily.Table;
                    case "chart": return SimilarShapeFamily.Chart;
                    case "placeholder": return SimilarShapeFamily.Placeholder;
                    default: return SimilarShapeFamily.Shape;
                }
            }

            private static string ReadKind(int type, bool hasText)
            {
                if (type == TypeTextBox) return "text";
                // A placeholder without text is classed as a plain shape, not a placeholder.
                if (type == TypePlaceholder) return hasText ? "placeholder" : "shape";
                if (type == TypePicture || type == TypeLinkedPicture) return "image";
                if (type == TypeGraphic || type == TypeFreeform) return "svg";
                if (type == TypeLine) return "line";
                if (type == TypeGroup) return "group";
                if (type == TypeTable) return "table";
                if (type == TypeChart) return "chart";
                if (type == TypeAutoShape) return "shape";
                // For an unlisted type code, having text is enough to class it as text; otherwise
                // it is a shape.
                return hasText ? "text" : "shape";
            }
        }
    }
}
