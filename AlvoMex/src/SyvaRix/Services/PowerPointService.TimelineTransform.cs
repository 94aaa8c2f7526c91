/*
 * Applies a batch of requested start times and durations to the active slide's main animation
 * sequence. The request is validated first, then the live timeline is read and every effect is
 * walked in index order. Each effect's absolute display start is turned into PowerPoint's relative
 * trigger delay. All changes are computed before any COM write, so a range failure returns without
 * touching the slide. The writes follow an undo entry, and the re-read timeline is returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using UIAutomationClient;
using Drawing = System.Drawing;
using Office = Microsoft.Office.Core;
using PowerPointRange = Microsoft.Office.Interop.PowerPoint.TextRange;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public AnimationTimelineMutationResult TransformAnimationTimelineEffects(AnimationTimelineBatchTransformRequest request)
        {
            var result = new AnimationTimelineMutationResult();
            if (!Connect(false))
            {
                result.Error = "未连接到当前 PowerPoint 演示文稿";
                return result;
            }

            var itemsToWrite = (request == null ? null : request.Items)
                ?? new List<AnimationTimelineBatchTransformItem>();
            // Items with an EffectIndex of zero or less are dropped, and when an index repeats
            // only the last item is kept.
            var itemsByEffect = itemsToWrite
                .Where(item => item.EffectIndex > 0)
                .GroupBy(item => item.EffectIndex)
                .Select(group => group.Last())
                .ToDictionary(item => item.EffectIndex);
            if (itemsByEffect.Count < 2)
            {
                result.Error = "整体调整至少需要选择 2 个动画";
                return result;
            }
            if (itemsByEffect.Count > AnimationTimelineBatchSelectionLimit)
            {
                result.Error = "一次最多整体调整 " + AnimationTimelineBatchSelectionLimit + " 个动画";
                return result;
            }
            // Requested values must be finite, starts must be 0–600 seconds and durations 0.01–600
            // seconds, before any PowerPoint access.
            if (itemsByEffect.Values.Any(item =>
                double.IsNaN(item.DisplayStart) || double.IsInfinity(item.DisplayStart) ||
                double.IsNaN(item.Duration) || double.IsInfinity(item.Duration) ||
                item.DisplayStart < 0 || item.DisplayStart > 600 ||
                item.Duration < 0.01 || item.Duration > 600))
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
                // Each requested index must still exist in the live timeline; otherwise the
                // request was built from an outdated view.
                if (itemsByEffect.Keys.Any(effectIndex => state.Items.All(item => item.EffectIndex != effectIndex)))
                {
                    result.Error = "部分动画已变化，请刷新时间轴后重试";
                    return result;
                }

                dynamic slide = Application.ActiveWindow.View.Slide;
                dynamic mainSequence = slide.TimeLine.MainSequence;
                var changes = new List<AnimationTimelineTransformChange>(state.Items.Count);
                double currentDisplayEnd = 0;
                double previousClickDisplayEnd = 0;

                // Unrequested effects are recomputed too, because their delays are relative to
                // earlier effects whose ends may have moved; they keep their display start and get
                // a new delay only.
                foreach (var item in state.Items.OrderBy(item => item.EffectIndex))
                {
                    AnimationTimelineBatchTransformItem requested;
                    itemsByEffect.TryGetValue(item.EffectIndex, out requested);
                    double displayStart = requested == null
                        ? item.DisplayStart
                        : RoundTimelineSeconds(Math.Max(0, requested.DisplayStart));
                    double duration = requested == null
                        ? item.Duration
                        : ClampTimelineSeconds(requested.Duration, 0.01, 600);
                    // The ratio of effective to nominal duration is kept when the duration
                    // changes. For example, effective 4 over duration 2 gives 2, so a new duration
                    // of 1.5 yields an effective 3. The ratio is never below 1, and a near-zero
                    // duration uses 1.
                    double playRatio = item.Duration <= 0.001
                        ? 1
                        : Math.Max(1, item.EffectiveDuration / item.Duration);
                    double effectiveDuration = requested == null
                        ? item.EffectiveDuration
                        : RoundTimelineSeconds(duration * playRatio);
                    // With-previous effects are measured from previousClickDisplayEnd, which holds
                    // the display start of the latest effect that is not with-previous. For
                    // example, that effect starting at 2 and this one at 2.5 gives a delay of 0.5.
                    double previousDisplayEnd = item.Trigger == msoAnimTriggerWithPrevious
                        ? previousClickDisplayEnd
                        : currentDisplayEnd;
                    // The delay may be negative when an effect is placed before the reference
                    // point, but only down to -60 seconds.
                    double delay = RoundTimelineSeconds(displayStart - previousDisplayEnd);
                    if (delay < -60 || delay > 600)
                    {
                        result.Error = "整体调整后的时间跨度过大，无法在 PowerPoint 安全范围内写入";
                        return result;
                    }

                    changes.Add(new AnimationTimelineTransformChange
                    {
                        EffectIndex = item.EffectIndex,
                        Delay = delay,
                        Duration = requested == null ? (double?)null : duration
                    });
                    if (item.Trigger != msoAnimTriggerWithPrevious)
                    {
                        previousClickDisplayEnd = displayStart;
                    }
                    // The reference end uses the effective duration, so the next after-previous
                    // effect starts from where this one really finishes.
                    currentDisplayEnd = RoundTimelineSeconds(displayStart + effectiveDuration);
                }

                // The undo entry is started just before the first write so all delay and duration
                // changes fall after it.
                TryStartTimelineUndoEntry();
                foreach (var change in changes)
                {
                    dynamic effect = GetSequenceEffect(mainSequence, change.EffectIndex);
                    dynamic timing = effect.Timing;
                    timing.TriggerDelayTime = change.Delay;
                    if (change.Duration.HasValue)
                    {
                        timing.Duration = change.Duration.Value;
                    }
                }
                result.Success = true;
                result.State = GetAnimationTimeline();
            }
            catch (Exception exception)
            {
                // Writes already made before an exception are not rolled back in this method.
                result.Error = "整体调整动画时间失败：" + exception.Message;
            }
            return result;
        }
    }
}
