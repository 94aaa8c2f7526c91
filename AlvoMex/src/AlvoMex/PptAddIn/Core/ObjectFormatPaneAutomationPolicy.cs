/*
 * Maps localized pane and tab captions to fixed category indices and computes the cyclic tab
 * order, working only on strings and integers. Captions are normalized first. Fill-and-line and
 * size-and-properties are then matched by containment, and effects by exact match.
 */
using System;

namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// Pure policy helpers for native PowerPoint format-pane automation.
    /// The automation layer owns COM/UIA objects; this file keeps the risky
    /// rules testable without launching PowerPoint.
    /// </summary>
    internal static class ObjectFormatPaneAutomationPolicy
    {
        /// <summary>
        /// Indices 0 to 2 follow tab order. CategoryCount must equal the number of indices, because
        /// cycling and range checks use it as the modulus and upper bound.
        /// </summary>
        internal const int FillAndLineCategory = 0;
        internal const int EffectsCategory = 1;
        internal const int SizeAndPropertiesCategory = 2;
        internal const int CategoryCount = 3;

        /// <summary>
        /// index is -1 when false. Categories are tested in the order fill-and-line, effects,
        /// size-and-properties, so a caption matching several gets the first. Example: "Fill &amp;
        /// Line" normalizes to "fillline" and yields 0.
        /// </summary>
        internal static bool TryGetMajorCategoryIndex(string caption, out int index)
        {
            index = -1;
            string normalized = NormalizeCaption(caption);
            if (normalized.Length == 0) return false;

            // PowerPoint localizes these labels as "填充与线条/填充和线条" and
            // "大小与属性/大小和属性". The normalization removes ampersands.
            if (normalized.IndexOf("填充与线条", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("填充和线条", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("填充及线条", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("fillline", StringComparison.Ordinal) >= 0)
            {
                index = FillAndLineCategory;
                return true;
            }

            // Effects uses equality rather than containment, so a caption that merely contains one
            // of these words is not a match.
            if (normalized.Equals("效果", StringComparison.Ordinal) ||
                normalized.Equals("效果选项", StringComparison.Ordinal) ||
                normalized.Equals("effect", StringComparison.Ordinal) ||
                normalized.Equals("effects", StringComparison.Ordinal) ||
                normalized.Equals("effectoptions", StringComparison.Ordinal))
            {
                index = EffectsCategory;
                return true;
            }

            if (normalized.IndexOf("大小与属性", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("大小和属性", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("尺寸与属性", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("尺寸和属性", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("sizeproperties", StringComparison.Ordinal) >= 0)
            {
                index = SizeAndPropertiesCategory;
                return true;
            }

            return false;
        }

        /// <summary>
        /// English captions must start with "format" and name a target kind; for example, "Format
        /// Shape" normalizes to "formatshape". Chinese captions need the first listed term plus any
        /// one of the others, anywhere in the text. Null or whitespace captions return false.
        /// </summary>
        internal static bool IsFormatPaneCaption(string caption)
        {
            string normalized = NormalizeCaption(caption);
            if (normalized.Length == 0) return false;

            if (normalized.StartsWith("format", StringComparison.Ordinal))
            {
                if (normalized.IndexOf("shape", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("picture", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("object", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("chart", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("series", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("background", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return normalized.IndexOf("格式", StringComparison.Ordinal) >= 0 &&
                   (normalized.IndexOf("设置", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("形状", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("图片", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("对象", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("图表", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("数据", StringComparison.Ordinal) >= 0 ||
                    normalized.IndexOf("背景", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Uses selectedIndex when it is in range, else fallbackIndex. If that is out of range too,
        /// it returns 0 rather than advancing.
        /// </summary>
        internal static int GetNextCategoryIndex(int selectedIndex, int fallbackIndex)
        {
            int current = IsSupportedCategoryIndex(selectedIndex)
                ? selectedIndex
                : fallbackIndex;

            if (!IsSupportedCategoryIndex(current))
            {
                return FillAndLineCategory;
            }

            return (current + 1) % CategoryCount;
        }

        internal static bool IsSupportedCategoryIndex(int index)
        {
            return index >= 0 && index < CategoryCount;
        }

        /// <summary>
        /// Returns empty for null or whitespace. Otherwise it lowercases invariantly, then deletes
        /// whitespace, ASCII and full-width ampersands, colons and parentheses, underscores,
        /// hyphens and em dashes. Spacing and punctuation differences between localized captions
        /// therefore do not affect matching.
        /// </summary>
        private static string NormalizeCaption(string caption)
        {
            if (string.IsNullOrWhiteSpace(caption)) return string.Empty;

            return caption
                .Trim()
                .ToLowerInvariant()
                .Replace(" ", string.Empty)
                .Replace("\t", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Replace("&", string.Empty)
                .Replace("＆", string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace("—", string.Empty)
                .Replace(":", string.Empty)
                .Replace("：", string.Empty)
                .Replace("(", string.Empty)
                .Replace(")", string.Empty)
                .Replace("（", string.Empty)
                .Replace("）", string.Empty);
        }
    }
}
