/*
 * Works out how many animation steps an effect produces when it animates a shape's text, using
 * late-bound dynamic access to the effect and shape. ReadAnimationTextBuild reads paragraph, range
 * and text-unit settings from the effect and gets the shape's text from ReadShapeAnimationText. It
 * then counts characters, words or non-blank lines. Any failed read falls back to one non-text
 * step with the given duration.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        /// <summary>动画时间轴信息</summary>
        internal sealed class AnimationTimelineTextBuild
        {
            /// <summary>
            /// One step by default; TextUnitEffect -1 means no text unit was read.
            /// </summary>
            public int Count = 1;
            public double Duration;
            public bool IsText;
            public int TextUnitEffect = -1;
            public int Paragraph;
            public int TextRangeStart;
            public int TextRangeLength;
            public int BuildByLevel;
        }

        private static AnimationTimelineTextBuild ReadAnimationTextBuild(dynamic effect, dynamic shape, double duration)
        {
            var build = new AnimationTimelineTextBuild { Count = 1, Duration = duration };
            try
            {
                int paragraph = ReadIntProperty(effect, "Paragraph", 0);
                int rangeStart = ReadIntProperty(effect, "TextRangeStart", 0);
                int rangeLength = ReadIntProperty(effect, "TextRangeLength", 0);
                int textUnitEffect = -1;
                int buildByLevel = 0;
                // If EffectInformation cannot be read, buildByLevel stays 0 and textUnitEffect
                // stays -1, while the paragraph and range values already read are kept.
                try
                {
                    dynamic effectInformation = effect.EffectInformation;
                    buildByLevel = ReadIntProperty(effectInformation, "BuildByLevelEffect", 0);
                    textUnitEffect = ReadIntProperty(effectInformation, "TextUnitEffect", -1);
                }
                catch { }
                string shapeText = ReadShapeAnimationText(shape);
                bool hasTextRange = !string.IsNullOrWhiteSpace(shapeText) || paragraph > 0 || rangeLength > 0;
                bool hasMeaningfulTextAlignment = paragraph > 0 || rangeLength > 0 || (buildByLevel >= 1 && buildByLevel <= 6) || textUnitEffect >= 0;
                // Text with no paragraph, range, level 1 to 6 or text unit returns the default
                // single step with IsText false.
                if (!(hasTextRange && hasMeaningfulTextAlignment))
                    return build;
                int unitCount;
                // A targeted paragraph counts as one unit.
                if (paragraph > 0 || string.IsNullOrWhiteSpace(shapeText))
                {
                    unitCount = 1;
                }
                else
                {
                    switch (textUnitEffect)
                    {
                        case 1: // 按字符
                            // Whitespace is excluded, so "Hi you" gives 5.
                            unitCount = shapeText.Count(character => !char.IsWhiteSpace(character));
                            break;
                        case 2: // 按单词
                            // A null separator array splits on any whitespace, so "Hi  you" gives
                            // 2.
                            unitCount = shapeText.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Length;
                            break;
                        default: // 段落或按层级
                            // CRLF is normalized first and blank lines are skipped, so
                            // "A\r\n\r\nB" gives 2.
                            unitCount = shapeText.Replace("\r\n", "\n").Split('\n')
                                .Count(line => !string.IsNullOrWhiteSpace(line));
                            break;
                    }
                }
                // Clamped to 1..2000, so text made only of spaces under a text unit still yields
                // 1.
                build.Count = Math.Max(1, Math.Min(2000, unitCount));
                build.IsText = true;
                build.TextUnitEffect = textUnitEffect;
                build.Paragraph = paragraph;
                build.TextRangeStart = rangeStart;
                build.TextRangeLength = rangeLength;
                build.BuildByLevel = buildByLevel;
                return build;
            }
            catch
            {
                return build;
            }
        }

        private static string ReadShapeAnimationText(dynamic shape)
        {
            try
            {
                // TextFrame2 is tried first, then TextFrame; a null Text becomes an empty string.
                return Convert.ToString(shape.TextFrame2.TextRange.Text, CultureInfo.CurrentCulture) ?? string.Empty;
            }
            catch
            {
                try
                {
                    return Convert.ToString(shape.TextFrame.TextRange.Text, CultureInfo.CurrentCulture) ?? string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }
    }
}
