/*
 * Selection commands for the active slide. They select one shape by id, or several by id and
 * return the refreshed animation timeline state. A third command makes sure the native selection
 * pane is shown, using ribbon command ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public bool SelectAdaptiveTouchShape(int shapeId)
    {
        // An id of zero or below is rejected before any connection attempt.
        if (shapeId <= 0 || !Connect(false))
        {
            return false;
        }

        try
        {
            dynamic slide = Application.ActiveWindow.View.Slide;
            dynamic shape = FindShapeById(slide.Shapes, shapeId);
            if (shape == null)
            {
                return false;
            }

            shape.Select();
            return true;
        }
        catch
        {
            return false;
        }
    }
public bool EnsureNativeSelectionPane()
{
if (!Connect(false))
{
return false;
}

// The ids are tried in order. For each one, the code first checks whether it is already pressed,
// then tries executing it.
var commandIds = new[] { "SelectionPane", "SelectionPaneShow", "SelectionPaneOpen" };
foreach (var commandId in commandIds)
{
try
{
// A pressed command means the pane is already shown, so it returns true without executing
// anything.
if (Convert.ToBoolean(Application.CommandBars.GetPressedMso(commandId)))
{
return true;
}
}
catch
{
    // PowerPoint can expose different command bar commands depending on the version.
}

try
{
    Application.CommandBars.ExecuteMso(commandId);
    // The first command that executes without throwing counts as success.
    return true;
}
catch
{
    // PowerPoint can expose different command bar commands depending on the version.
}
    }

    // Returns false only when every command id failed both checks.
    return false;
}
public AnimationTimelineMutationResult SelectAnimationTimelineShapes(AnimationTimelineShapeSelectionRequest request)
{
var result = new AnimationTimelineMutationResult();
if (!Connect(false))
{
result.Error = "未连接到当前 PowerPoint 演示文稿";
return result;
}

// Applies the same filtering as NormalizeAnimationTimelineShapeIds: ids must be positive, are
// deduplicated, and are capped at the batch limit.
var shapeIds = (request?.ShapeIds ?? new List<int>())
    .Where(shapeId => shapeId > 0)
    .Distinct()
    .Take(AnimationTimelineBatchSelectionLimit)
    .ToList();
if (shapeIds.Count == 0)
{
    result.Error = "请先选择一个或多个动画";
    return result;
}

try
{
    dynamic slide = Application.ActiveWindow.View.Slide;
    var selected = 0;
    foreach (var shapeId in shapeIds)
    {
        dynamic shape = FindShapeById(slide.Shapes, shapeId);
        if (shape == null)
        {
            continue;
        }

        try
        {
            // The first shape replaces the selection; later shapes are added with msoFalse.
            if (selected == 0)
            {
                shape.Select();
            }
            else
            {
                shape.Select(msoFalse);
            }

            selected++;
        }
        catch
        {
            // PowerPoint may not expose selection for every animated shape.
        }
    }

    if (selected == 0)
    {
        result.Error = "未找到对应对象";
        return result;
    }

    result.Success = true;
    // Returns the animation timeline state, not the layer pane state.
    result.State = GetAnimationTimeline();
    return result;
}
catch (Exception exception)
{
    result.Error = "多选对象失败：" + exception.Message;
    return result;
}
}
}
