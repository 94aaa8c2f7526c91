/*
 * Copies animation effects from the active slide's main sequence into the service's in-memory
 * animation clipboard. The effects are chosen either by explicit timeline indices or, when none
 * are given, as every effect on the first selected shape. ReadAnimationEffectTemplate turns each
 * chosen effect into a template. The clipboard fields are replaced only once at least one template
 * has been read. The refreshed timeline state is then returned so the caller sees the new
 * clipboard summary, and failures come back as an error message on the result rather than as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public AnimationTimelineMutationResult CopySelectedAnimations(AnimationTimelineEffectSelectionRequest request)
    {
        var result = new AnimationTimelineMutationResult();
        if (!Connect(createIfMissing: false)) { result.Error = "未连接到当前 PowerPoint 演示文稿"; return result; }

        try
        {
            dynamic slide = Application.ActiveWindow.View.Slide;
            dynamic sequence = slide.TimeLine.MainSequence;
            int count = Convert.ToInt32(sequence.Count, System.Globalization.CultureInfo.InvariantCulture);

            var templates = new List<AnimationEffectTemplate>();
            var shapeNames = new HashSet<string>(StringComparer.CurrentCulture);
            bool truncated = false;
            // Indices are 1-based sequence positions. Non-positive ones are dropped and duplicates
            // removed before the batch limit is checked, so [3, 3, 0, 1] becomes [1, 3].
            var requestedIndices = (request?.EffectIndices ?? new List<int>())
                .Where(index => index > 0).Distinct().OrderBy(index => index).ToList();
            if (requestedIndices.Count > AnimationTimelineBatchSelectionLimit)
            {
                result.Error = $"一次最多复制 {AnimationTimelineBatchSelectionLimit} 个动画";
                return result;
            }

            if (requestedIndices.Count > 0)
            {
                // An index past the current Count means the timeline the caller saw no longer
                // matches the slide, so nothing is copied.
                if (requestedIndices.Any(index => index > count))
                {
                    result.Error = "所选动画已变化，请刷新时间轴后重试";
                    return result;
                }

                foreach (int index in requestedIndices)
                {
                    // Once the clipboard limit is reached, the remaining indices are skipped and
                    // the truncation flag is stored for the summary.
                    if (templates.Count >= AnimationClipboardEffectLimit) { truncated = true; break; }
                    dynamic effect = GetSequenceEffect(sequence, index);
                    dynamic shape = effect.Shape;
                    int shapeId = ReadIntProperty(shape, "Id", 0);
                    shapeNames.Add(AnimationTimelineDisplayShapeName(shape, shapeId));
                    templates.Add(ReadAnimationEffectTemplate(effect));
                }
            }
            else
            {
                var selectedShapes = ReadSelectedAnimationShapes();
                if (selectedShapes.Count == 0)
                {
                    result.Error = "请先在 PowerPoint 中选中一个带动画的对象";
                    return result;
                }
                // Only the first selected shape is used, and effects are matched to it by shape Id
                // while the whole sequence is scanned in order.
                dynamic targetShape = selectedShapes[0];
                int targetShapeId = ReadIntProperty(targetShape, "Id", 0);
                shapeNames.Add(AnimationTimelineDisplayShapeName(targetShape, targetShapeId));
                for (int index = 1; index <= count; index++)
                {
                    dynamic effect = GetSequenceEffect(sequence, index);
                    if (ReadIntProperty(effect.Shape, "Id", 0) != targetShapeId) continue;
                    if (templates.Count >= AnimationClipboardEffectLimit)
                    {
                        truncated = true;
                        break;
                    }

                    templates.Add(ReadAnimationEffectTemplate(effect));
                }
            }

            if (templates.Count == 0)
            {
                result.Error = "选中对象没有可复制的动画";
                return result;
            }

            // The clipboard is cleared only here, so every earlier return leaves the previous
            // clipboard contents untouched.
            _animationClipboard.Clear();
            _animationClipboard.AddRange(templates);
            // Names are collected in a set, so copying three effects that belong to two shapes
            // gives the count label for 2 objects. Two shapes with the same display name count
            // once.
            _animationClipboardSource = shapeNames.Count == 1 ? shapeNames.First() : $"{shapeNames.Count} 个对象";
            _animationClipboardTruncated = truncated;
            result.Success = true;
            result.State = GetAnimationTimeline();
            return result;
        }
        catch (Exception ex)
        {
            result.Error = "复制动画失败：" + ex.Message;
            return result;
        }
    }
}
