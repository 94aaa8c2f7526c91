/*
 * Decides whether a late-bound animation effect builds text and, if so, into how many steps.
 * ReadAnimationTextBuild reads the effect's paragraph, range and effect-information values, gets
 * the shape's text from ReadShapeAnimationText and fills an AnimationTimelineTextBuild. Any
 * failure leaves the default: one non-text step with the given duration.
 */
using System;
using System.Linq;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static AnimationTimelineTextBuild ReadAnimationTextBuild(dynamic effect, dynamic shape, double duration)
    {
        // These defaults are what is returned when the effect is not treated as text, or when a
        // read throws.
        var build = new AnimationTimelineTextBuild
        {
            Count = 1,
            Duration = duration
        };
        try
        {
            int paragraph = ReadIntProperty(effect, "Paragraph", 0);
            int start = ReadIntProperty(effect, "TextRangeStart", 0);
            int length = ReadIntProperty(effect, "TextRangeLength", 0);
            int buildByLevel = 0;
            int unitEffect = -1;
            // If EffectInformation fails, buildByLevel stays 0 and unitEffect stays -1, and the
            // other values already read are kept.
            try
            {
                dynamic information = effect.EffectInformation;
                buildByLevel = ReadIntProperty(information, "BuildByLevelEffect", 0);
                unitEffect = ReadIntProperty(information, "TextUnitEffect", -1);
            }
            catch
            {
            }

            string text = ReadShapeAnimationText(shape);
            bool hasText = !string.IsNullOrWhiteSpace(text) || paragraph > 0 || length > 0;
            // Both tests must pass: there must be text or a paragraph or range, and the effect
            // must show some sign of building text.
            bool looksLikeText = paragraph > 0 || length > 0 || buildByLevel is >= 1 and <= 6 || unitEffect >= 0;
            if (!hasText || !looksLikeText)
            {
                return build;
            }

            // Steps are counted only when no paragraph is set. Unit 1 counts non-whitespace
            // characters, unit 2 counts words, and any other unit counts nonblank lines, so
            // "A\r\n\r\nB" gives 2.
            int count = paragraph <= 0 && !string.IsNullOrWhiteSpace(text)
                ? unitEffect switch
                {
                    1 => text.Count(character => !char.IsWhiteSpace(character)),
                    2 => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length,
                    _ => text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries).Count(line => !string.IsNullOrWhiteSpace(line))
                }
                : 1;
            // Clamps the count to the range 1 to 2000, so a zero count becomes 1.
            count = Math.Max(1, Math.Min(2000, count));
            build.Count = count;
            build.IsText = true;
            build.TextUnitEffect = unitEffect;
            build.Paragraph = paragraph;
            build.TextRangeStart = start;
            build.TextRangeLength = length;
            build.BuildByLevel = buildByLevel;
        }
        catch
        {
        }

        return build;
    }

    private static string ReadShapeAnimationText(dynamic shape)
    {
        try
        {
            return Convert.ToString(shape.TextFrame2.TextRange.Text, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        }
        catch
        {
            // TextFrame is tried only when TextFrame2 throws, and an empty string is returned if
            // both fail.
            try
            {
                return Convert.ToString(shape.TextFrame.TextRange.Text, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
