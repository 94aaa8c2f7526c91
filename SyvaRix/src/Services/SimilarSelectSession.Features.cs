/*
 * Turns one slide shape, read late-bound through dynamic, into a FeatureModel of its kind,
 * placement, size, colours, stroke, corner radius, transparencies, shadow, font and group
 * structure. The matching code builds one of these for the sample and one for each shape it
 * compares. ToDescriptor copies the same values into the descriptor that Smart mode hands to the
 * similarity policy.
 */
using AlvoMex.Shared;

namespace SyvaRix.Services;

public sealed partial class SimilarSelectSession
{
    private sealed partial class FeatureModel
    {
        /// <summary>
        /// Width and height are read once and reused for the radius. Fill and stroke colours are
        /// read first because the values that depend on them (stroke width, dash, fill and stroke
        /// transparency) are read only when that colour is present. Otherwise those values stay
        /// null or empty, and HasStroke is false.
        /// </summary>
        public static FeatureModel FromShape(object shapeObject)
        {
            dynamic shape = shapeObject;
            double width = ReadDouble(() => shape.Width, 0d);
            double height = ReadDouble(() => shape.Height, 0d);
            int? fillColor = ReadFillColor(shapeObject);
            int? strokeColor = ReadStrokeColor(shapeObject);
            // Key is the value Matches compares first: a target whose key equals the sample's is
            // accepted in every mode.
            return new FeatureModel
            {
                Key = GetShapeKey(shape),
                Kind = ReadKind(shape),
                NativeShapeType = ReadInt(() => shape.Type, 0),
                PlaceholderRole = ReadInt(() => shape.PlaceholderFormat.Type, 0),
                Left = ReadDouble(() => shape.Left, 0d),
                Top = ReadDouble(() => shape.Top, 0d),
                Width = width,
                Height = height,
                FillColor = fillColor,
                StrokeColor = strokeColor,
                TextColor = ReadTextColor(shape),
                HasStroke = strokeColor.HasValue,
                StrokeWidth = strokeColor.HasValue ? ReadNullableDouble(() => shape.Line.Weight) : null,
                StrokeDash = strokeColor.HasValue ? ReadString(() => shape.Line.DashStyle) : string.Empty,
                Radius = ReadRadius(shape, width, height),
                FillTransparency = fillColor.HasValue ? ReadNullableDouble(() => shape.Fill.Transparency) : null,
                StrokeTransparency = strokeColor.HasValue ? ReadNullableDouble(() => shape.Line.Transparency) : null,
                OverallTransparency = ReadOverallTransparency(shape),
                Shadow = ShadowModel.FromShape(shape),
                Font = FontModel.FromShape(shape),
                Structure = StructureModel.FromShape(shape)
            };
        }

        // An empty placeholder counts as a plain shape; an unknown type counts as text when it has some.
        public static ObjectKind ReadKind(dynamic shape)
        {
            int type = ReadInt(() => shape.Type, 0);
            // Both reads must give non-zero; because of &&, the frame's HasText is not read when
            // HasTextFrame gives 0.
            bool hasText = ReadInt(() => shape.HasTextFrame, 0) != 0 && ReadInt(() => shape.TextFrame.HasText, 0) != 0;
            // The two picture types map to Image, and graphic and freeform both map to Svg, so the
            // kind-equality test in Matches treats each pair as one kind.
            return type switch
            {
                MsoTextBox => ObjectKind.Text,
                MsoPlaceholder => hasText ? ObjectKind.Placeholder : ObjectKind.Shape,
                MsoPicture or MsoLinkedPicture => ObjectKind.Image,
                MsoGraphic or MsoFreeform => ObjectKind.Svg,
                MsoLine => ObjectKind.Line,
                MsoGroup => ObjectKind.Group,
                MsoTable => ObjectKind.Table,
                MsoChart => ObjectKind.Chart,
                MsoAutoShape => ObjectKind.Shape,
                _ => hasText ? ObjectKind.Text : ObjectKind.Shape
            };
        }

        // ObjectKind and SimilarShapeFamily list the same kinds in the same order.
        public SimilarShapeDescriptor ToDescriptor() => new()
        {
            Family = (SimilarShapeFamily)(int)Kind,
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
            FillTransparency = FillTransparency,
            StrokeTransparency = StrokeTransparency,
            OverallTransparency = OverallTransparency,
            HasShadow = Shadow.HasShadow,
            ShadowColor = Shadow.Color,
            HasText = Font.HasText,
            FontName = Font.Name,
            FontSize = Font.Size,
            FontBold = Font.Bold,
            FontItalic = Font.Italic,
            TextAlignment = Font.Alignment,
            ChildCount = Structure.ChildCount,
            StructureSignature = Structure.Signature
        };
    }
}
