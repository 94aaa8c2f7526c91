/*
 * Captures a shape's geometry, text flags, font size, spacing and first adjustment value into an
 * immutable-style snapshot. Type and text checks run first, then font size is resolved through two
 * text APIs with a fallback of 18, and that size feeds the line-spacing reads. Failed property
 * reads are swallowed, leaving defaults.
 */
using System.Drawing;
using System.Linq.Expressions;

namespace SyvaRix.Services
{
    public sealed partial class KScaleSession
    {
        private sealed partial class ShapeSnapshot
        {
            public static ShapeSnapshot FromShape(dynamic shape)
            {
                double fontSize = 0;
                dynamic shapeType = ReadShapeType(shape);
                // Groups are treated as having neither a text frame nor text, so the text flags
                // below are false for them.
                dynamic isGroup = shapeType == msoGroup;
                dynamic hasTextFrame = !isGroup && HasAnyTextFrame(shape);
                dynamic hasText = !isGroup && HasAnyText(shape);
                dynamic textTargets = CaptureTextScaleTargets(shape);

                try
                {
                    if (hasText)
                        fontSize = shape.TextFrame.TextRange.Font.Size;
                }
                catch { }

                // The second read runs only when the first threw or returned a non-positive size
                // while the shape has text.
                if (fontSize <= 0 && hasText)
                {
                    try { fontSize = shape.TextFrame2.TextRange.Font.Size; }
                    catch { }
                }

                // The default of 18 ensures the spacing reads below always receive a positive
                // size.
                if (fontSize <= 0)
                    fontSize = 18;

                dynamic isTextBox = shapeType != msoGroup && hasTextFrame && hasText;
                dynamic useTextOnly = ShouldUseTextOnlyScaling(shapeType, hasTextFrame, hasText, HasVisibleFill(shape));
                dynamic isRounded = IsRoundedRectangleShape(shape);

                double? adj1 = null;
                // Adj1 stays null when reading the first adjustment throws.
                try { adj1 = (double)shape.Adjustments.Item(1); } catch { }

                // LineSpacing and LineSpacingMultiple depend on the resolved fontSize, so it must
                // be settled before this point.
                return new ShapeSnapshot
                {
                    Shape = shape,
                    Left = (shape.Left),
                    Top = (shape.Top),
                    Width = (shape.Width),
                    Height = (shape.Height),
                    HasText = hasText,
                    IsGroup = isGroup,
                    IsTextBox = isTextBox,
                    UseTextOnlyScaling = useTextOnly,
                    IsRoundedRectangle = isRounded,
                    FontSize = fontSize,
                    TextScaleTargets = textTargets,
                    CharacterSpacing = (ReadCharacterSpacing(shape)),
                    LineSpacing = (ReadLineSpacing(shape, fontSize)),
                    LineSpacingMultiple = (ReadLineSpacingMultiple(shape, fontSize)),
                    ParagraphAfterSpacing = (ReadParagraphAfterSpacing(shape)),
                    Adjustment1 = adj1
                };
            }
        }
    }
}
