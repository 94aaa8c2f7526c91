/*
 * Holds shared constants and private nested types for the PowerPoint service. Most of the types
 * are plain data holders for animation and text work. FontUsageCollector is the only one with
 * logic: it merges font occurrences by name and estimated weight, then returns them in a sorted
 * list.
 */
using System.Globalization;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Six brightness offsets ranging from -0.5 to 0.8, in a fixed order.
    /// </summary>
    private static readonly float[] ThemeBrightnessCycle = { 0f, -0.5f, -0.25f, 0.4f, 0.6f, 0.8f };
    private static readonly TimeSpan ConnectionFailureBackoff = TimeSpan.FromMilliseconds(350);
    private static readonly TimeSpan TextEditingProbeCacheTtl = TimeSpan.FromMilliseconds(120);

    private sealed class AnimationReplacementTarget
    {
        public AnimationReplacementTarget(object shape, int selectionIndex)
        {
            Shape = shape;
            SelectionIndex = selectionIndex;
        }

        public object Shape { get; }
        public int SelectionIndex { get; }
        /// <summary>
        /// Starts empty and is filled after construction, so a target can collect several effect
        /// indices.
        /// </summary>
        public List<int> EffectIndices { get; } = new();
        /// <summary>
        /// Null means the count has not been set. It is separate from zero.
        /// </summary>
        public int? NonTargetEffectsBefore { get; set; }
    }

    private sealed class AnimationEffectTemplate
    {
        public int EffectType { get; set; }
        public int Trigger { get; set; }
        public double Delay { get; set; }
        public double Duration { get; set; }
        public bool IsExit { get; set; }
        public int Direction { get; set; }
    }

    private sealed class AnimationTimelineTextBuild
    {
        public int Count { get; set; }
        public bool IsText { get; set; }
        public int Paragraph { get; set; }
        public int TextRangeStart { get; set; }
        public int TextRangeLength { get; set; }
        public int BuildByLevel { get; set; }
        public double Delay { get; set; }
        public double Duration { get; set; }
        /// <summary>
        /// Defaults to -1 instead of 0, so an unset value can be told apart from effect index 0.
        /// </summary>
        public int TextUnitEffect { get; set; } = -1;
    }

    private sealed class AnimationTimelineTimingChange
    {
        public int EffectIndex { get; set; }
        public int Trigger { get; set; }
        public double Delay { get; set; }
    }

    private sealed class AnimationTimelineTransformChange
    {
        public int EffectIndex { get; set; }
        public double Delay { get; set; }
        /// <summary>
        /// Null leaves the duration unchanged, while Delay is always supplied.
        /// </summary>
        public double? Duration { get; set; }
    }

    private sealed class FontUsageCollector
    {
        /// <summary>
        /// Keys are compared ignoring case. "Arial" and "ARIAL" with the same weight merge into the
        /// first entry, which keeps its own casing.
        /// </summary>
        private readonly Dictionary<string, FontUsageInfo> _items = new(StringComparer.OrdinalIgnoreCase);

        public void Add(string? name, bool bold)
        {
            // A null name becomes empty after trimming, and IsUsableFontName then judges it like
            // any other name.
            var cleanName = (name ?? string.Empty).Trim();
            if (!IsUsableFontName(cleanName))
            {
                return;
            }

            var weight = FontWeightMatcher.EstimateWeight(new[] { cleanName }, bold);
            var value = cleanName + "\u001F" + weight.ToString(CultureInfo.InvariantCulture);
            if (_items.TryGetValue(value, out var existing))
            {
                existing.Occurrences++;
                return;
            }

            _items[value] = new FontUsageInfo
            {
                Name = cleanName,
                Weight = weight,
                Bold = weight >= 600,
                DisplayName = BuildFontUsageDisplayName(cleanName, weight),
                Value = value,
                Occurrences = 1
            };
        }

        public List<FontUsageInfo> ToList()
        {
            // Sorts by name for display, then by weight. The final ordinal comparison orders names
            // that compare equal when case is ignored.
            return _items.Values
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Weight)
                .ThenBy(item => item.Name, StringComparer.Ordinal)
                .ToList();
        }
    }

    private sealed class TextSplitPart
    {
        public TextSplitPart(string text, object range)
        {
            Text = text;
            Range = range;
        }

        public string Text { get; }
        public object Range { get; }
    }

    private sealed class FontRoleContext
    {
        public FontRoleContext(double slideWidth, double slideHeight, double medianFontSize)
        {
            SlideWidth = slideWidth;
            SlideHeight = slideHeight;
            MedianFontSize = medianFontSize;
        }

        public double SlideWidth { get; }
        public double SlideHeight { get; }
        public double MedianFontSize { get; }
    }
}
