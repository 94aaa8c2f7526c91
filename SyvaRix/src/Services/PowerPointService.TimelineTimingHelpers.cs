/*
 * Timing arithmetic and a few late-bound COM lookups for the animation timeline. Times are in
 * seconds, rounded to three decimals. Triggers are folded to four known codes. Start times follow
 * two anchors: the end of the preceding effect, and the start of the latest effect that is not
 * With Previous. CalculateAnimationTimelineReorderTimingPlan moves one effect and rebuilds every
 * delay from the unchanged display starts, using the same anchor rules as CalculateTimelineStart.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using PointF = System.Drawing.PointF;
using SizeF = System.Drawing.SizeF;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Asks PowerPoint, through late binding, to begin a fresh undo entry so the timeline edits
    /// made afterwards undo as their own step; it has to run before those edits to group them.
    /// </summary>
    private void TryStartTimelineUndoEntry()
    {
        try
        {
            dynamic app = Application;
            app.StartNewUndoEntry();
        }
        catch
        {
            // 低版本 Office 不一定实现 StartNewUndoEntry；失败时保留原有撤销注册。
        }
    }

    /// <summary>
    /// Reads the shape's Name, passing a name built from the id as the default, then localizes it;
    /// that default is returned unchanged because its kind word has no case in the switch.
    /// </summary>
    private static string AnimationTimelineDisplayShapeName(dynamic shape, int shapeId)
    {
        string rawName = ReadStringProperty(shape, "Name", "对象 " + shapeId.ToString());
        return LocalizeAnimationTimelineShapeName(rawName);
    }

    /// <summary>
    /// Only a known English kind, one space and an all-digit suffix is translated: "Rounded
    /// Rectangle 12" becomes the rounded-rectangle term plus " 12", while "Star 5", "Rectangle" and
    /// "Rectangle A" come back trimmed but untranslated, and null or blank input gives an empty
    /// string.
    /// </summary>
    internal static string LocalizeAnimationTimelineShapeName(string rawName)
    {
        string normalized = (rawName ?? string.Empty).Trim();
        if (normalized.Length == 0)
            return string.Empty;
        // The last space splits kind from number so multi-word kinds such as "Isosceles Triangle
        // 3" keep their whole kind; a name with no space gives -1 and is returned as is.
        int separatorIndex = normalized.LastIndexOf(' ');
        if (separatorIndex <= 0 || separatorIndex >= normalized.Length - 1)
            return normalized;
        string number = normalized.Substring(separatorIndex + 1);
        if (!number.All(char.IsDigit))
            return normalized;
        string englishKind = normalized.Substring(0, separatorIndex);
        string localizedKind = englishKind switch
        {
            "Rectangle" => "矩形",
            "Rounded Rectangle" => "圆角矩形",
            "Oval" => "椭圆",
            "Circle" => "圆形",
            "Line" => "直线",
            "TextBox" => "文本框",
            "Picture" => "图片",
            "Freeform" => "任意多边形",
            "Group" => "组合",
            "Placeholder" => "占位符",
            "Chart" => "图表",
            "Table" => "表格",
            "Diagram" => "关系图",
            "Graphic" => "图形",
            "Media" => "媒体",
            "Object" => "对象",
            "Isosceles Triangle" => "等腰三角形",
            "Right Triangle" => "直角三角形",
            "Diamond" => "菱形",
            "Chevron" => "燕尾形",
            "Arc" => "弧形",
            _ => string.Empty
        };
        return localizedKind.Length == 0 ? normalized : localizedKind + " " + number;
    }

    /// <summary>
    /// Effects are 1-based, so index 0 or below is rejected before any COM call; if the indexer
    /// form throws, the Item method is tried and any exception from it propagates.
    /// </summary>
    private static dynamic? GetSequenceEffect(dynamic sequence, int index)
    {
        if (index <= 0)
            throw new ArgumentOutOfRangeException(nameof(index));

        try
        {
            return sequence[index];
        }
        catch
        {
            return sequence.Item(index);
        }
    }

    /// <summary>
    /// Depth-first search in collection order: each shape is tested before its group members, so
    /// the first match wins, and nested groups are searched by the same recursion.
    /// </summary>
    private static dynamic? FindShapeById(dynamic shapes, int shapeId)
    {
        int count = Convert.ToInt32(shapes.Count, CultureInfo.InvariantCulture);
        for (int index = 1; index <= count; index++)
        {
            dynamic? shape = shapes[index];
            if (ReadIntProperty(shape, "Id", 0) == shapeId)
                return shape;

            try
            {
                object? children = shape.GroupItems;
                if (children != null)
                {
                    dynamic? child = FindShapeById(children, shapeId);
                    if (child != null)
                        return child;
                }
            }
            catch
            {
                // 普通形状没有 GroupItems 属性，继续检查下一个形状即可。
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps With Previous, After Previous and On Shape Click; any other value, including 0 or an
    /// unknown code, becomes On Page Click.
    /// </summary>
    private static int NormalizeTimelineTrigger(int trigger)
    {
        return trigger is msoAnimTriggerWithPrevious or msoAnimTriggerAfterPrevious or msoAnimTriggerOnShapeClick ? trigger : msoAnimTriggerOnPageClick;
    }

    /// <summary>
    /// NaN and infinities collapse to the minimum; other values are rounded first and then clamped,
    /// so 1.23456 with range 0 to 10 gives 1.235.
    /// </summary>
    private static double ClampTimelineSeconds(double value, double minimum, double maximum)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return minimum;
        return Math.Max(minimum, Math.Min(maximum, RoundTimelineSeconds(value)));
    }

    /// <summary>
    /// Midpoints round away from zero rather than to the even neighbour.
    /// </summary>
    private static double RoundTimelineSeconds(double value)
    {
        return Math.Round(value, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// With Previous starts from the anchor, the start of the latest effect that is not With
    /// Previous; every other trigger, On Page Click included, starts after the preceding effect's
    /// end. Example: anchor 2, previous end 3.5, delay 0.5 gives 2.5 for With Previous and 4.0
    /// otherwise.
    /// </summary>
    private static double CalculateTimelineStart(
        int trigger,
        double delay,
        double triggerAnchorStart,
        double previousEnd)
    {
        if (trigger == msoAnimTriggerWithPrevious)
            return triggerAnchorStart + delay;
        return previousEnd + delay;
    }

    /// <summary>
    /// Works on copies, so source is untouched; both indexes are 1-based positions in the list.
    /// </summary>
    internal static List<AnimationTimelineReorderTimingSnapshot> CalculateAnimationTimelineReorderTimingPlan(
        IReadOnlyList<AnimationTimelineReorderTimingSnapshot> source,
        int sourceIndex,
        int targetIndex)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (sourceIndex < 1 || sourceIndex > source.Count)
            throw new ArgumentOutOfRangeException(nameof(sourceIndex));
        if (targetIndex < 1 || targetIndex > source.Count)
            throw new ArgumentOutOfRangeException(nameof(targetIndex));

        // Copies are normalized first: starts below zero become 0 and durations below 0.01 s
        // become 0.01.
        var items = source.Select(item => new AnimationTimelineReorderTimingSnapshot
        {
            OriginalEffectIndex = item.OriginalEffectIndex,
            Trigger = NormalizeTimelineTrigger(item.Trigger),
            DisplayStart = Math.Max(0, RoundTimelineSeconds(item.DisplayStart)),
            EffectiveDuration = Math.Max(0.01, RoundTimelineSeconds(item.EffectiveDuration))
        }).ToList();
        // Remove then insert moves one item so that targetIndex is its final position, e.g. moving
        // 1 to 3 in [A,B,C] gives [B,C,A].
        var moved = items[sourceIndex - 1];
        items.RemoveAt(sourceIndex - 1);
        items.Insert(targetIndex - 1, moved);

        // Display starts stay fixed and only Delay is recomputed. Trace [A click start 0 dur 1, B
        // with-previous start 0.2 dur 0.5, C after-previous start 1 dur 1]: A gets delay 0, anchor
        // 0, end 1; B gets delay 0.2 from the anchor, end 0.7; C gets delay 1 - 0.7 = 0.3, anchor
        // 1, end 2.
        double previousEnd = 0;
        double triggerAnchorStart = 0;
        foreach (var item in items)
        {
            double previousForDelay = item.Trigger == msoAnimTriggerWithPrevious ? triggerAnchorStart : previousEnd;
            item.Delay = RoundTimelineSeconds(item.DisplayStart - previousForDelay);
            // Only items that are not With Previous move the anchor, matching
            // CalculateTimelineStart.
            if (item.Trigger != msoAnimTriggerWithPrevious)
                triggerAnchorStart = item.DisplayStart;
            // previousEnd is the end of the item just processed, not the latest end seen so far.
            previousEnd = RoundTimelineSeconds(item.DisplayStart + item.EffectiveDuration);
        }

        return items;
    }

    /// <summary>
    /// Overlap is 20% of the shorter duration, capped at 40% of it and at 0.25 s, with a floor of
    /// 0.06 s or the 40% cap if that is smaller. Examples: 1.0 and 0.5 give 0.1; 0.1 gives 0.04;
    /// 2.0 gives 0.25.
    /// </summary>
    internal static double CalculateSmoothTimelineOverlap(double previousDuration, double nextDuration)
    {
        double shorterDuration = Math.Max(0.01, Math.Min(previousDuration, nextDuration));
        double maximumOverlap = Math.Min(0.25, shorterDuration * 0.4);
        double preferredOverlap = Math.Min(maximumOverlap, shorterDuration * 0.2);
        return RoundTimelineSeconds(Math.Max(Math.Min(0.06, maximumOverlap), preferredOverlap));
    }

    /// <summary>
    /// One pass is doubled by auto-reverse, multiplied by a repeat count of at least 1, and capped
    /// by a positive repeat duration; an infinite repeat counts one pass only. Example: 0.5 s with
    /// auto-reverse, 3 repeats and repeat duration 2 gives 2.0.
    /// </summary>
    private static double CalculateAnimationEffectiveDuration(
        double textBuildDuration,
        double repeatCount,
        double repeatDuration,
        bool autoReverse,
        bool isInfiniteRepeat)
    {
        double buildDuration = Math.Max(0.01, textBuildDuration) * (autoReverse ? 2 : 1);
        if (isInfiniteRepeat)
            return RoundTimelineSeconds(buildDuration);

        double repeatedDuration = buildDuration * Math.Max(1, repeatCount);
        double cappedDuration = repeatDuration > 0
            ? Math.Min(repeatedDuration, repeatDuration)
            : repeatedDuration;
        return Math.Max(0.01, RoundTimelineSeconds(cappedDuration));
    }
}
