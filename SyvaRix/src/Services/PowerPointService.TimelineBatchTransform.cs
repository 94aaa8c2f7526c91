/*
 * Applies client-supplied absolute start times and durations to a batch of main-sequence effects
 * on the active slide. Requests are deduplicated, range-checked and matched against the current
 * timeline from GetAnimationTimeline. Every effect is then replayed in index order to turn display
 * starts into trigger delays relative to the previous effect, keeping each effect's existing
 * trigger type. Delays for all effects, and durations for requested ones, are written inside an
 * undo entry, and only after every delay passes the -60..600 second check.
 */
#nullable disable
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public AnimationTimelineMutationResult TransformAnimationTimelineEffects(AnimationTimelineBatchTransformRequest request)
    {
        var result = new AnimationTimelineMutationResult();
        if (!Connect(createIfMissing: false))
        {
            result.Error = "未连接到当前 PowerPoint 演示文稿";
            return result;
        }

        // When an index appears more than once, the last item sent wins; non-positive indexes are
        // dropped.
        var requestedItems = (request?.Items ?? new List<AnimationTimelineBatchTransformItem>())
            .Where(item => item.EffectIndex > 0)
            .GroupBy(item => item.EffectIndex)
            .Select(group => group.Last())
            .ToDictionary(item => item.EffectIndex);
        if (requestedItems.Count < 2)
        {
            result.Error = "整体调整至少需要选择 2 个动画";
            return result;
        }
        if (requestedItems.Count > AnimationTimelineBatchSelectionLimit)
        {
            result.Error = $"一次最多整体调整 {AnimationTimelineBatchSelectionLimit} 个动画";
            return result;
        }
        // Requested starts must be 0..600 seconds and durations 0.01..600; NaN and infinities are
        // rejected before any COM call.
        if (requestedItems.Values.Any(item =>
            double.IsNaN(item.DisplayStart) ||
            double.IsInfinity(item.DisplayStart) ||
            double.IsNaN(item.Duration) ||
            double.IsInfinity(item.Duration) ||
            item.DisplayStart < 0 ||
            item.DisplayStart > 600 ||
            item.Duration < 0.01 ||
            item.Duration > 600))
        {
            result.Error = "整体调整后的动画时间超出 PowerPoint 安全范围";
            return result;
        }

        try
        {
            var state = GetAnimationTimeline();
            if (!state.Success)
            {
                result.Error = state.Error;
                return result;
            }
            // Every requested index must still exist in the fresh timeline.
            if (requestedItems.Keys.Any(effectIndex => state.Items.All(item => item.EffectIndex != effectIndex)))
            {
                result.Error = "部分动画已变化，请刷新时间轴后重试";
                return result;
            }

            dynamic slide = Application.ActiveWindow.View.Slide;
            dynamic effects = slide.TimeLine.MainSequence;
            var transformedItems = new List<AnimationTimelineTransformChange>(state.Items.Count);
            double previousPersistedEnd = 0;
            double previousStart = 0;

            foreach (var item in state.Items.OrderBy(item => item.EffectIndex))
            {
                requestedItems.TryGetValue(item.EffectIndex, out var requested);
                var displayStart = requested == null
                    ? item.DisplayStart
                    : RoundTimelineSeconds(Math.Max(0, requested.DisplayStart));
                var duration = requested == null
                    ? item.Duration
                    : ClampTimelineSeconds(requested.Duration, 0.01, 600);
                // The ratio of effective to base duration, never below 1, carries over to a new
                // duration. Example: base 2 s and effective 6 s give a scale of 3, so a requested
                // 1.5 s becomes an effective 4.5 s. A base at or under 0.001 s uses a scale of 1.
                var effectiveScale = item.Duration <= 0.001 ? 1 : Math.Max(1, item.EffectiveDuration / item.Duration);
                var effectiveDuration = requested == null
                    ? item.EffectiveDuration
                    : RoundTimelineSeconds(duration * effectiveScale);
                // Example: the last anchor started at 1 and the previous effect ended at 4. A
                // display start of 5 then gives a delay of 4 for a WithPrevious effect and 1 for
                // any other trigger.
                double previousEnd = item.Trigger == msoAnimTriggerWithPrevious ? previousStart : previousPersistedEnd;
                var delay = RoundTimelineSeconds(displayStart - previousEnd);
                // An out-of-range delay aborts the batch before anything is written.
                if (delay < -60 || delay > 600)
                {
                    result.Error = "整体调整后的时间跨度过大，无法在 PowerPoint 安全范围内写入";
                    return result;
                }
                transformedItems.Add(new AnimationTimelineTransformChange
                {
                    EffectIndex = item.EffectIndex,
                    Delay = delay,
                    Duration = requested == null ? null : duration
                });
                // A WithPrevious effect leaves the anchor start unchanged, matching how its own
                // delay was measured.
                if (item.Trigger != msoAnimTriggerWithPrevious)
                {
                    previousStart = displayStart;
                }
                previousPersistedEnd = RoundTimelineSeconds(displayStart + effectiveDuration);
            }

            TryStartTimelineUndoEntry();
            // Unrequested effects also get their delay rewritten against possibly moved
            // predecessors, so they stay at their former display start.
            foreach (var change in transformedItems)
            {
                dynamic effect = GetSequenceEffect(effects, change.EffectIndex);
                dynamic targetTiming = effect.Timing;
                targetTiming.TriggerDelayTime = change.Delay;
                if (change.Duration.HasValue)
                {
                    targetTiming.Duration = change.Duration.Value;
                }
            }

            result.Success = true;
            result.State = GetAnimationTimeline();
            return result;
        }
        catch (Exception ex)
        {
            result.Error = "整体调整动画时间失败：" + ex.Message;
            return result;
        }
    }
}
