/*
 * Applies animation effects to shapes on the active PowerPoint slide, either by pasting the
 * animation clipboard or by applying one library preset, and can also open a sample presentation.
 * Both apply paths build a list of effect templates and pass it to
 * ApplyAnimationTemplatesToSelection. That method picks target shapes from explicit ids or from
 * the current selection and checks batch limits. It then either adds effects or deletes existing
 * ones and reinserts the new effects at their positions. Every path requires Connect(false) to
 * succeed and reports failures through the result's Error instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public AnimationTimelineMutationResult PasteCopiedAnimations()
        {
            return PasteCopiedAnimations(new AnimationTimelineEffectSelectionRequest());
        }

        public AnimationTimelineMutationResult PasteCopiedAnimations(AnimationTimelineEffectSelectionRequest request)
        {
            // An empty clipboard is rejected before any connection to PowerPoint is attempted.
            if (_animationClipboard.Count == 0)
            {
                return new AnimationTimelineMutationResult { Error = "请先复制一个对象的动画" };
            }

            // A null request leaves the shape ids null, so the targets come from the current
            // selection.
            return ApplyAnimationTemplatesToSelection(_animationClipboard, "粘贴动画", request?.ShapeIds);
        }

        public AnimationTimelineMutationResult ApplyAnimationPreset(AnimationLibraryPreset preset)
        {
            // Without a mode, the preset replaces the existing effects of the targets.
            return ApplyAnimationPreset(preset, "replace");
        }

        public AnimationTimelineMutationResult ApplyAnimationPreset(
            AnimationLibraryPreset preset,
            string applyMode)
        {
            // A non-positive EffectType marks the preset as unusable.
            if (preset == null || preset.EffectType <= 0)
            {
                return new AnimationTimelineMutationResult { Error = "动画库项目无效，请重新读取" };
            }

            var templates = new List<AnimationEffectTemplate>
            {
                new AnimationEffectTemplate
                {
                    // Delay may be negative down to -60 seconds, but duration has a floor of 0.01,
                    // so a preset duration of 0 is raised to 0.01.
                    EffectType = preset.EffectType,
                    Trigger = NormalizeTimelineTrigger(preset.Trigger),
                    Delay = ClampTimelineSeconds(preset.Delay, -60.0, 600.0),
                    Duration = ClampTimelineSeconds(preset.Duration, 0.01, 600.0),
                    IsExit = preset.IsExit,
                    Direction = preset.Direction
                }
            };
            // Any mode that does not normalize to "replace" stacks the new effect on top of the
            // existing ones.
            var replaceExisting = AnimationLibraryApplyModes.Normalize(applyMode) ==
                "replace";

            return ApplyAnimationTemplatesToSelection(
                templates,
                replaceExisting ? "覆盖应用动画库效果" : "叠加动画库效果",
                replaceExisting: replaceExisting);
        }

        public AnimationTimelineCommandResult OpenAnimationSamplePresentation(
            string path)
        {
            var result = new AnimationTimelineCommandResult();
            if (!Connect(false))
            {
                result.Error = "未连接到当前 PowerPoint 演示文稿";
                return result;
            }

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                result.Error = "没有找到内置动画示例 PPT";
                return result;
            }

            try
            {
                dynamic app = Application;
                // The arguments follow PowerPoint's Open(FileName, ReadOnly, Untitled,
                // WithWindow), so the file opens editable, keeps its own name and gets a visible
                // window.
                app.Presentations.Open(
                    Path.GetFullPath(path),
                    false,
                    false,
                    true);
                result.Success = true;
                result.Message = "已打开内置动画示例 PPT，可使用时间轴中的“预览动画”播放";
                return result;
            }
            catch (Exception ex)
            {
                result.Error = "打开动画示例 PPT 失败：" + ex.Message;
                return result;
            }
        }

        private AnimationTimelineMutationResult ApplyAnimationTemplatesToSelection(
            IList<AnimationEffectTemplate> templates,
            string operationName,
            IEnumerable<int> requestedShapeIds = null,
            bool replaceExisting = false)
        {
            var result = new AnimationTimelineMutationResult();
            if (!Connect(false))
            {
                result.Error = "未连接到当前 PowerPoint 演示文稿";
                return result;
            }

            try
            {
                dynamic app = Application;
                dynamic slide = app.ActiveWindow.View.Slide;
                // Ids of zero or less are dropped and duplicates are collapsed. Taking one item
                // past the limit is enough to detect an oversized request without reading all of
                // it.
                var requested = (requestedShapeIds ?? Array.Empty<int>())
                    .Where(shapeId => shapeId > 0)
                    .Distinct()
                    .Take(AnimationTimelineBatchSelectionLimit + 1)
                    .ToList();
                if (requested.Count > AnimationTimelineBatchSelectionLimit)
                {
                    result.Error = "一次最多粘贴到 " + AnimationTimelineBatchSelectionLimit + " 个对象";
                    return result;
                }

                var shapes = new List<dynamic>();
                if (requested.Count > 0)
                {
                    foreach (var shapeId in requested)
                    {
                        dynamic shape = FindShapeById(slide.Shapes, shapeId);
                        if (shape != null)
                        {
                            shapes.Add(shape);
                        }
                    }

                    // If any requested id no longer resolves on the slide, the whole operation
                    // stops, so nothing is applied to only part of the targets.
                    if (shapes.Count != requested.Count)
                    {
                        result.Error = "部分目标对象已变化，请刷新时间轴后重试";
                        return result;
                    }
                }
                else
                {
                    shapes = ReadSelectedAnimationShapes();
                }

                if (shapes.Count == 0)
                {
                    result.Error = "请先选中要应用动画的对象";
                    return result;
                }

                // The check covers the total number of new effects, so 3 shapes with 4 templates
                // count as 12.
                if (shapes.Count * templates.Count > AnimationPasteOperationLimit)
                {
                    result.Error = "一次最多新增 " + AnimationPasteOperationLimit +
                        " 个动画，请减少选中对象后重试";
                    return result;
                }

                dynamic sequence = slide.TimeLine.MainSequence;
                var replacementPlan = new List<AnimationReplacementTarget>();
                var replacementPlanningError = string.Empty;
                if (replaceExisting)
                {
                    replacementPlan = BuildAnimationReplacementPlan(
                        sequence,
                        shapes,
                        templates.Count,
                        out replacementPlanningError);
                }
                // The replacement plan is built and validated before the undo entry and before any
                // deletion, so a planning error leaves the slide unchanged.
                if (replaceExisting && !string.IsNullOrWhiteSpace(replacementPlanningError))
                {
                    result.Error = replacementPlanningError;
                    return result;
                }
                // The undo entry is opened before the first change to the sequence, so every
                // deletion and insertion follows it.
                TryStartTimelineUndoEntry();

                if (replaceExisting)
                {
                    // Deleting from the highest index down keeps the indices still pending valid.
                    // Distinct prevents deleting the same effect twice when targets share indices.
                    foreach (var index in replacementPlan
                        .SelectMany(target => target.EffectIndices)
                        .Distinct()
                        .OrderByDescending(index => index)
                        .ToList())
                    {
                        dynamic existingEffect = GetSequenceEffect(sequence, index);
                        existingEffect.Delete();
                    }

                    var inserted = 0;
                    // Targets without a recorded position sort last, and ties keep the selection
                    // order, so the insert positions below grow monotonically.
                    foreach (var target in replacementPlan
                        .OrderBy(item => item.NonTargetEffectsBefore ?? int.MaxValue)
                        .ThenBy(item => item.SelectionIndex)
                        .ToList())
                    {
                        // Positions are 1-based. For a target with 2 non-target effects before it,
                        // after an earlier target inserted 3 effects, the first template goes to
                        // 2+3+1=6 and the others go to 7 and 8.
                        int? insertIndex = target.NonTargetEffectsBefore.HasValue
                            ? (int?)(
                                target.NonTargetEffectsBefore.Value +
                                inserted +
                                1)
                            : null;
                        for (var templateIndex = 0;
                            templateIndex < templates.Count;
                            templateIndex++)
                        {
                            AddAnimationEffect(
                                sequence,
                                target.Shape,
                                templates[templateIndex],
                                insertIndex.HasValue
                                    ? (int?)(insertIndex.Value + templateIndex)
                                    : null);
                        }

                        // This counter shifts every later target's position by the number of
                        // effects already added.
                        inserted += templates.Count;
                    }
                }
                else
                {
                    // In additive mode, each shape receives every template in order, without
                    // explicit positions.
                    foreach (var shape in shapes)
                    {
                        foreach (var definition in templates)
                        {
                            AddAnimationEffect(sequence, shape, definition);
                        }
                    }
                }

                result.Success = true;
                // The timeline is read again after the changes, so the caller gets the updated
                // sequence.
                result.State = GetAnimationTimeline();
                return result;
            }
            catch (Exception ex)
            {
                // The operation name prefixes the exception message, so the user can tell which
                // action failed.
                result.Error = operationName + "失败：" + ex.Message;
                return result;
            }
        }
    }
}
