/*
 * Plans an overwrite of animations on a set of selected shapes. It validates the selection and
 * maps each shape Id to a target. It then records the sequence indices of every effect belonging
 * to each target and checks the total number of changes against a limit. Errors are reported
 * through the out parameter while the partially built list is still returned, so callers must
 * check error before using the targets.
 */
#pragma warning disable CA1416
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using DrawingColor = System.Drawing.Color;
using DrawingSize = System.Drawing.Size;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{

    private static List<AnimationReplacementTarget> BuildAnimationReplacementPlan(
        dynamic sequence,
        IList<dynamic> selected,
        int templateCount,
        out string error)
    {
        error = string.Empty;
        var targets = new List<AnimationReplacementTarget>();
        var targetsById = new Dictionary<int, AnimationReplacementTarget>();

        for (int selectedIndex = 0; selectedIndex < selected.Count; selectedIndex++)
        {
            var shape = selected[selectedIndex];
            int shapeId = ReadIntProperty(shape, "Id", 0);
            // Id 0 is also ReadIntProperty's fallback, so any shape whose Id cannot be read stops
            // the plan.
            if (shapeId <= 0)
            {
                error = "无法识别部分目标对象，请重新选择后重试";
                return targets;
            }
            if (targetsById.ContainsKey(shapeId))
            {
                error = "选区中包含重复对象，请重新选择后重试";
                return targets;
            }
            var target = new AnimationReplacementTarget(shape, selectedIndex);
            targets.Add(target);
            targetsById[shapeId] = target;
        }

        // The scan limit is checked before iterating, so a sequence over the limit is never
        // walked.
        int count = Convert.ToInt32(sequence.Count, System.Globalization.CultureInfo.InvariantCulture);
        if (count > AnimationReplaceScanEffectLimit)
        {
            error = "当前页动画过多，为保证 PowerPoint 稳定性，覆盖应用最多检查 1500 个动画";
            return targets;
        }

        int nonTargetEffectsBefore = 0;
        for (int index = 1; index <= count; index++)
        {
            dynamic effect = GetSequenceEffect(sequence, index);
            int shapeId;
            // Effects without a readable shape get Id 0, which never matches because every target
            // has a positive Id.
            try { shapeId = ReadIntProperty(effect.Shape, "Id", 0); }
            catch { shapeId = 0; }
            if (targetsById.TryGetValue(shapeId, out var target))
            {
                // The counter is incremented for each effect that matched a target, so index - 1
                // minus the counter is the number of non-target effects ahead of this one. The
                // value is kept only for a target's first effect. For sequence A, T1, B, T2, T1 at
                // index 2 gets 2 - 1 - 0 = 1, and T2 at index 4 gets 4 - 1 - 1 = 2.
                target.NonTargetEffectsBefore ??= index - 1 - nonTargetEffectsBefore;
                target.EffectIndices.Add(index);
                nonTargetEffectsBefore++;
            }
        }

        // Counts the existing target effects plus one full set of templates per target. For
        // example, 3 targets holding 4 effects in total, with 5 templates, give 4 + 15 = 19
        // changes.
        if (targets.Sum(target => target.EffectIndices.Count) + targets.Count * templateCount > AnimationReplaceMutationLimit)
        {
            error = $"一次覆盖最多处理 {AnimationReplaceMutationLimit} 个动画变更，请减少选中对象后重试";
        }
        return targets;
    }
}
