/*
 * Moves one animation effect to a new position in the slide timeline, then rewrites trigger and
 * delay for the effects around the move. It snapshots timings before mutating, so the timing plan
 * is computed from the pre-move order.
 */
using System.Globalization;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public AnimationTimelineMutationResult ReorderAnimationTimelineEffect(AnimationTimelineReorderRequest request)
    {
        AnimationTimelineState before = GetAnimationTimeline();
        if (!before.Success)
        {
            return new AnimationTimelineMutationResult
            {
                Error = string.IsNullOrWhiteSpace(before.Error) ? "读取动画时间失败，无法安全调整顺序" : before.Error
            };
        }

        // Captured outside the mutation callback, so it reflects the order before MoveTo runs.
        var originalTiming = before.Items.Select(item => new AnimationTimelineReorderTimingSnapshot
        {
            OriginalEffectIndex = item.EffectIndex,
            Trigger = item.Trigger,
            DisplayStart = item.DisplayStart,
            EffectiveDuration = item.EffectiveDuration
        }).ToList();

        return MutateAnimationTimeline("调整动画顺序", (dynamic sequence) =>
        {
            var expectedCount = Convert.ToInt32(sequence.Count, CultureInfo.InvariantCulture);
            // A count mismatch means the snapshot is stale, and the plan would misalign.
            if (expectedCount != originalTiming.Count)
            {
                throw new InvalidOperationException("动画顺序已变化，请刷新时间轴后重试");
            }

            // Clamps to 1..count, e.g. count 5, target 9 gives 5.
            var targetIndex = Math.Max(1, Math.Min(expectedCount, request.TargetIndex));
            dynamic movingEffect = GetSequenceEffect(sequence, request.EffectIndex);
            movingEffect.MoveTo(targetIndex);

            var timingPlan = CalculateAnimationTimelineReorderTimingPlan(originalTiming, request.EffectIndex, targetIndex);
            var firstIndex = Math.Min(request.EffectIndex, targetIndex);
            // The range also covers the effect just after the span, capped at count, e.g. moving 2
            // to 4 of 6 rewrites 2 through 5.
            var lastIndex = Math.Min(expectedCount, Math.Max(request.EffectIndex, targetIndex) + 1);

            for (var visualIndex = firstIndex; visualIndex <= lastIndex; visualIndex++)
            {
                dynamic effect = GetSequenceEffect(sequence, visualIndex);
                dynamic timing = effect.Timing;
                // Plan entries are indexed by 1-based visual position.
                var timingItem = timingPlan[visualIndex - 1];
                timing.TriggerType = timingItem.Trigger;
                timing.TriggerDelayTime = ClampTimelineSeconds(timingItem.Delay, -60d, 600d);
            }
        });
    }
}
