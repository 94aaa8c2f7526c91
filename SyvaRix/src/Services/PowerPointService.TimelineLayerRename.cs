/*
 * Renames chosen shapes on the active slide to a base name plus a zero-padded counter. Any number
 * whose resulting name is already used by a non-target shape on the slide is skipped. Shapes are
 * found by id, missing ones are dropped, and renaming happens after TryStartTimelineUndoEntry. The
 * requested shapes are then reselected and a refreshed layer pane state is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public AnimationTimelineLayerMutationResult BatchRenameAnimationTimelineLayers(AnimationTimelineLayerBatchRenameRequest? request)
    {
        AnimationTimelineLayerMutationResult result = new AnimationTimelineLayerMutationResult();
        if (!Connect(false))
        {
            result.Error = "未连接到当前 PowerPoint 演示文稿";
            return result;
        }

        // Ids are kept only if positive, deduplicated, and capped at the batch selection limit.
        List<int> shapeIds = NormalizeAnimationTimelineShapeIds(request?.ShapeIds);
        string baseName = (request?.BaseName ?? string.Empty).Trim();
        if (shapeIds.Count == 0 || baseName.Length == 0)
        {
            result.Error = ((shapeIds.Count == 0) ? "请先选择要命名的对象" : "批量名称不能为空");
        }
        else
        {
            // The base name is cut to 220 characters before the counter is added. The full name is
            // then cut to 255 characters further below.
            if (baseName.Length > 220)
            {
                baseName = baseName.Substring(0, 220);
            }

            // A negative start becomes 0, and the digit count is clamped to 1..4. For example,
            // Digits 7 becomes 4 and Digits 0 becomes 1.
            int number = Math.Max(0, request?.StartNumber ?? 1);
            int digits = Math.Max(1, Math.Min(4, request?.Digits ?? 2));
            try
            {
                dynamic slide = Application.ActiveWindow.View.Slide;
                List<object> targets = new List<object>();
                // Targets keep request order, and that order decides which shape receives which
                // number.
                foreach (int shapeId in shapeIds)
                {
                    dynamic found = FindShapeById(slide.Shapes, shapeId);
                    if (found != null)
                    {
                        targets.Add(found);
                    }
                }

                if (targets.Count == 0)
                {
                    result.Error = "未找到对应对象";
                }
                else
                {
                    // The targets' own current names are not added to usedNames. So a target can
                    // receive its old name, or another target's old name, again.
                    HashSet<int> targetIds = new HashSet<int>(shapeIds);
                    // The comparison ignores case, so an existing "box 01" also blocks "Box 01".
                    HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    dynamic shapes = slide.Shapes;
                    int count = Convert.ToInt32(shapes.Count, CultureInfo.InvariantCulture);
                    // Only the first 1200 shapes are checked for names already in use.
                    for (int i = 1; i <= Math.Min(count, 1200); i++)
                    {
                        dynamic shape = shapes[i];
                        if (!targetIds.Contains(ReadIntProperty(shape, "Id", 0)))
                        {
                            usedNames.Add(ReadStringProperty(shape, "Name", string.Empty));
                        }
                    }

                    TryStartTimelineUndoEntry();
                    foreach (dynamic target in targets)
                    {
                        string name;
                        do
                        {
                            // Base "Box", number 1, digits 2 gives "Box 01"; if that name is
                            // taken, the loop tries "Box 02". The D format pads but never
                            // shortens, so 123 with D2 stays "123".
                            name = baseName + " " + number.ToString("D" + digits, CultureInfo.InvariantCulture);
                            // The counter advances even past taken names, so each target gets a
                            // different number.
                            number++;
                        }
                        while (usedNames.Contains(name));

                        if (name.Length > 255)
                        {
                            name = name.Substring(0, 255);
                        }

                        target.Name = name;
                        usedNames.Add(name);
                    }

                    // All requested ids are reselected. Ids without a shape are skipped inside
                    // ReselectAnimationTimelineShapes.
                    ReselectAnimationTimelineShapes(slide, shapeIds);
                    result.Success = true;
                    // The pane is re-read after renaming, so State and its Revision show the new
                    // names.
                    result.State = GetAnimationTimelineLayerPane();
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Shapes renamed before the exception keep their new names.
                result.Error = "批量命名失败：" + ex.Message;
                return result;
            }
        }

        return result;
    }
}
