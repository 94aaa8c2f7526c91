/*
 * Rearranges the start times of a chosen set of main-sequence effects on the active slide in one
 * of three modes: "sequence" places them back to back, "smooth" overlaps neighbours, and
 * "distribute" puts equal gaps between the first start and the last end. It validates the request,
 * reads the current timeline with GetAnimationTimeline and computes a target start for each
 * selected item. It then replays the whole sequence in index order to turn each target into a
 * trigger type and delay relative to the effect before it. Only after every delay passes the range
 * check is an undo entry opened and PowerPoint written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;
using SyvaRix.Models;

namespace SyvaRix.Services
{
    /// <summary>
    /// Handles PowerPoint discovery, slide content, and animation timeline mutations.
    /// </summary>
    public sealed partial class PowerPointService
    {
        /// <summary>
        /// 调整多个动画的开始方式与开始时间，使其按顺序排列、平滑衔接或平均分布。
        /// </summary>
        public AnimationTimelineMutationResult ArrangeAnimationTimelineEffects(
            AnimationTimelineBatchTimingRequest request)
        {
            var result = new AnimationTimelineMutationResult();
            if (!Connect(false))
            {
                result.Error = "未连接到当前 PowerPoint 演示文稿";
                return result;
            }

            // The mode is trimmed and lowercased, so " Smooth " is accepted; a null request or
            // empty mode gets the unsupported-operation error.
            var mode = (request?.Mode ?? string.Empty).Trim().ToLowerInvariant();
            if (mode != "sequence" && mode != "smooth" && mode != "distribute")
            {
                result.Error = "不支持的批量时间操作";
                return result;
            }

            // Indexes are 1-based sequence positions; zero, negative and repeated values are
            // dropped before the count checks.
            var effectIndices = new HashSet<int>();
            foreach (var effectIndex in request?.EffectIndices ?? new List<int>())
            {
                if (effectIndex > 0)
                {
                    effectIndices.Add(effectIndex);
                }
            }

            // Distribute needs a third item so at least one lies between the kept first start and
            // last end; the other two modes need two.
            var minimumSelectionCount = mode == "distribute" ? 3 : 2;
            if (effectIndices.Count < minimumSelectionCount)
            {
                result.Error = mode == "distribute"
                    ? "平均分布至少需要选择 3 个动画"
                    : "流畅衔接至少需要选择 2 个动画";
                return result;
            }

            if (effectIndices.Count > AnimationTimelineBatchSelectionLimit)
            {
                result.Error = $"一次最多批量调整 {AnimationTimelineBatchSelectionLimit} 个动画";
                return result;
            }

            try
            {
                dynamic slide = Application.ActiveWindow.View.Slide;
                dynamic sequence = slide.TimeLine.MainSequence;
                var sequenceCount = Convert.ToInt32(sequence.Count, CultureInfo.InvariantCulture);
                // An index above the live Count means the slide's animations changed since the
                // client read them.
                if (effectIndices.Any(index => index > sequenceCount))
                {
                    result.Error = "动画顺序已变化，请刷新时间轴后重试";
                    return result;
                }

                var state = GetAnimationTimeline();
                if (!state.Success)
                {
                    result.Error = state.Error;
                    return result;
                }

                var selectedItems = state.Items
                    .Where(item => effectIndices.Contains(item.EffectIndex))
                    .OrderBy(item => item.EffectIndex)
                    .ToList();
                // Matching against the fresh timeline state catches selected effects that no
                // longer appear there.
                if (selectedItems.Count != effectIndices.Count)
                {
                    result.Error = "部分动画已不存在，请刷新时间轴后重试";
                    return result;
                }

                // Smooth placement needs the end of every item except the last, so only the final
                // selected item may repeat forever.
                if (mode == "smooth"
                    && selectedItems.Take(selectedItems.Count - 1).Any(item => item.IsInfiniteRepeat))
                {
                    result.Error = "无限循环动画没有确定结束时间，请将它放在所选动画末尾或先关闭循环";
                    return result;
                }

                var targetStarts = new Dictionary<int, double>();
                if (mode == "sequence" || mode == "smooth")
                {
                    // The first selected item keeps its displayed start. Sequence example: a start
                    // of 1.0 s with durations 2 and 3 gives targets 1.0, 3.0 and 6.0.
                    var cursor = selectedItems[0].DisplayStart;
                    for (var index = 0; index < selectedItems.Count; index++)
                    {
                        var item = selectedItems[index];
                        targetStarts[item.EffectIndex] = RoundTimelineSeconds(cursor);
                        if (index < selectedItems.Count - 1)
                        {
                            // Smooth subtracts an overlap, derived from both neighbours'
                            // durations, so the next item begins before the current one ends.
                            var overlap = mode == "smooth"
                                ? CalculateSmoothTimelineOverlap(
                                    item.EffectiveDuration,
                                    selectedItems[index + 1].EffectiveDuration)
                                : 0d;
                            cursor += item.EffectiveDuration - overlap;
                        }
                    }
                }
                else
                {
                    // Distribute keeps the first start and the last item's end, clamped to be no
                    // earlier than that start, and spreads the rest. Example: first at 0, last
                    // ending at 10, three durations of 2 give a gap of (10 - 0 - 6) / 2 = 2 and
                    // starts of 0, 4 and 8. When the durations exceed the span, the gap is
                    // negative and the items overlap.
                    var firstStart = selectedItems[0].DisplayStart;
                    var lastEnd = Math.Max(firstStart, selectedItems[^1].DisplayEnd);
                    var totalDuration = selectedItems.Sum(item => item.EffectiveDuration);
                    var gap = (lastEnd - firstStart - totalDuration) / (selectedItems.Count - 1);
                    var cursor = firstStart;
                    foreach (var item in selectedItems)
                    {
                        targetStarts[item.EffectIndex] = RoundTimelineSeconds(cursor);
                        cursor += item.EffectiveDuration + gap;
                    }
                }

                // The replay covers every effect, selected or not. A WithPrevious delay is
                // measured from previousPlannedStart and an AfterPrevious delay from
                // previousPlannedEnd. Unselected effects keep their trigger and delay, but their
                // start is recomputed so later targets are planned from where they will actually
                // land.
                var plannedChanges = new List<AnimationTimelineTimingChange>();
                // This value is never updated, so only the first selected item is exempt from
                // rewriting; it keeps its own trigger and delay as the anchor.
                var previousEffectIndex = selectedItems[0].EffectIndex;
                var previousPlannedIndex = 0;
                var previousPlannedStart = 0d;
                var previousPlannedEnd = 0d;
                foreach (var item in state.Items.OrderBy(item => item.EffectIndex))
                {
                    var trigger = item.Trigger;
                    var delay = item.Delay;
                    double start;
                    if (targetStarts.TryGetValue(item.EffectIndex, out var targetStart)
                        && item.EffectIndex != previousEffectIndex)
                    {
                        // In sequence mode, an item whose immediate predecessor by index was also
                        // selected becomes AfterPrevious with zero delay, starting exactly at that
                        // predecessor's end.
                        if (mode == "sequence" && previousPlannedIndex == item.EffectIndex - 1)
                        {
                            trigger = msoAnimTriggerAfterPrevious;
                            delay = 0d;
                            start = previousPlannedEnd;
                        }
                        else
                        {
                            // A WithPrevious delay from the last anchor start is tried first. If
                            // it falls outside -60..600 seconds, an AfterPrevious delay from the
                            // previous end is tried, and if that also fails the whole batch aborts
                            // with nothing written. Example: target 700 with anchor start 50 gives
                            // 650, which is too large; with a previous end of 690 the delay
                            // becomes 10.
                            trigger = msoAnimTriggerWithPrevious;
                            delay = targetStart - previousPlannedStart;
                            if (delay < -60d || delay > 600d)
                            {
                                trigger = msoAnimTriggerAfterPrevious;
                                delay = targetStart - previousPlannedEnd;
                            }

                            if (delay < -60d || delay > 600d)
                            {
                                result.Error = "所选动画的时间跨度过大，无法在 PowerPoint 安全范围内完成批量调整";
                                return result;
                            }

                            start = targetStart;
                        }

                        delay = RoundTimelineSeconds(delay);
                        plannedChanges.Add(new AnimationTimelineTimingChange
                        {
                            EffectIndex = item.EffectIndex,
                            Trigger = trigger,
                            Delay = delay
                        });
                    }
                    else
                    {
                        start = CalculateTimelineStart(item.Trigger, item.Delay, previousPlannedStart, previousPlannedEnd);
                    }

                    // Starts are clamped at zero and rounded, so later items are planned from the
                    // same rounded positions.
                    start = RoundTimelineSeconds(Math.Max(0, start));
                    // A WithPrevious item does not move the anchor, so a run of WithPrevious
                    // effects all measure from one start.
                    if (trigger != msoAnimTriggerWithPrevious)
                    {
                        previousPlannedStart = start;
                    }

                    previousPlannedEnd = RoundTimelineSeconds(start + item.EffectiveDuration);
                    // Only selected items advance previousPlannedIndex, which feeds the adjacency
                    // test in sequence mode.
                    if (effectIndices.Contains(item.EffectIndex))
                    {
                        previousPlannedIndex = item.EffectIndex;
                    }
                }

                // Writing happens only after planning, so a range error above leaves the slide
                // untouched.
                TryStartTimelineUndoEntry();
                foreach (var change in plannedChanges)
                {
                    dynamic effect = GetSequenceEffect(sequence, change.EffectIndex);
                    dynamic timing = effect.Timing;
                    timing.TriggerType = change.Trigger;
                    timing.TriggerDelayTime = change.Delay;
                }

                result.Success = true;
                result.State = GetAnimationTimeline();
                return result;
            }
            catch (Exception ex)
            {
                result.Error = (mode == "distribute" ? "平均分布动画时间失败：" : "流畅衔接动画时间失败：") + ex.Message;
                return result;
            }
        }

        public AnimationTimelineCommandResult AutoArrangeAnimationTimelineLayers()
        {
            // An empty selection request is passed on, which the other overload treats as every
            // effect on the slide.
            return AutoArrangeAnimationTimelineLayers(new AnimationTimelineEffectSelectionRequest());
        }
    }
}
