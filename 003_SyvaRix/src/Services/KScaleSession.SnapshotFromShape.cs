using System.Drawing;
using System.Linq.Expressions;

namespace SyvaRix.Services
{
    public sealed partial class KScaleSession
    {
        private sealed partial class ShapeSnapshot
        {
            public static ShapeSnapshot FromShape(dynamic s)
            {
                double fontSize = 0;
                dynamic tf = ReadShapeType(s);
                dynamic isGroup = tf == 6;
                dynamic hasTextFrame = !isGroup && HasAnyTextFrame(s);
                dynamic hasText = !isGroup && HasAnyText(s);
                dynamic textTargets = CaptureTextScaleTargets(s);

                try
                {
                    if (hasText)
                        fontSize = s.TextFrame.TextRange.Font.Size;
                }
                catch { }

                if (fontSize <= 0 && hasText)
                {
                    try { fontSize = s.TextFrame2.TextRange.Font.Size; }
                    catch { }
                }

                if (fontSize <= 0)
                    fontSize = 18;

                dynamic isTextBox = tf != 6 && hasTextFrame && hasText;
                dynamic useTextOnly = ShouldUseTextOnlyScaling(tf, hasTextFrame, hasText, HasVisibleFill(s));
                dynamic isRounded = IsRoundedRectangleShape(s);

                double? adj1 = null;
                try { adj1 = (double)s.Adjustments.Item(1); } catch { }

                return new ShapeSnapshot
                {
                    Shape = s,
                    Left = (s.Left),
                    Top = (s.Top),
                    Width = (s.Width),
                    Height = (s.Height),
                    HasText = hasText,
                    IsGroup = isGroup,
                    IsTextBox = isTextBox,
                    UseTextOnlyScaling = useTextOnly,
                    IsRoundedRectangle = isRounded,
                    FontSize = fontSize,
                    TextScaleTargets = textTargets,
                    CharacterSpacing = (ReadCharacterSpacing(s)),
                    LineSpacing = (ReadLineSpacing(s, fontSize)),
                    LineSpacingMultiple = (ReadLineSpacingMultiple(s, fontSize)),
                    ParagraphAfterSpacing = (ReadParagraphAfterSpacing(s)),
                    Adjustment1 = adj1
                };
            }
        }
    }
}
