/*
 * Reorders shapes on the active slide so that shapes animated later sit above those animated
 * earlier. It walks the main sequence in play order and collects the distinct shape ids of effects
 * that match the selection, or of all effects when no selection is given. It then finds those
 * shapes on the slide and brings each one to front in that order. A shape animated several times
 * is placed by its first animation.
 */
using System.Windows.Forms;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public AnimationTimelineCommandResult AutoArrangeAnimationTimelineLayers(
        AnimationTimelineEffectSelectionRequest request)
    {
        var result = new AnimationTimelineCommandResult();
        if (!Connect(createIfMissing: false))
        {
            result.Error = "未连接到当前 PowerPoint 演示文稿";
            return result;
        }

        try
        {
            var slide = Application.ActiveWindow.View.Slide;
            var sequence = slide.TimeLine.MainSequence;
            var effectCount = Convert.ToInt32(sequence.Count, System.Globalization.CultureInfo.InvariantCulture);
            if (effectCount == 0)
            {
                result.Error = "当前幻灯片没有动画";
                return result;
            }

            // The slide's total effect count is capped before any per-effect COM work starts.
            if (effectCount > AnimationTimelineLayerEffectLimit)
            {
                result.Error = $"当前页动画数量过多，为保证 PowerPoint 稳定性未执行层级调整";
                return result;
            }

            // Non-positive values are dropped. An effect counts as selected if either its index or
            // its shape id is listed, so both kinds of selection work alone or mixed.
            var indexes = new HashSet<int>((request?.EffectIndices ?? []).Where(index => index > 0));
            var shapeIds = new HashSet<int>((request?.ShapeIds ?? []).Where(shapeId => shapeId > 0));
            if (indexes.Count > AnimationTimelineBatchSelectionLimit ||
                shapeIds.Count > AnimationTimelineBatchSelectionLimit)
            {
                result.Error = $"一次最多智能调整 {AnimationTimelineBatchSelectionLimit} 个动画对象";
                return result;
            }

            var selectionProvided = indexes.Count > 0 || shapeIds.Count > 0;
            var matchedSelection = 0;
            var orderedShapeIds = new List<int>();
            var orderedShapeIdSet = new HashSet<int>();
            for (var index = 1; index <= effectCount; index++)
            {
                var effect = GetSequenceEffect(sequence, index);
                var shape = effect.Shape;
                // A shape whose Id reads as 0 still counts toward matchedSelection but adds no
                // shape to reorder.
                var shapeId = ReadIntProperty(shape, "Id", 0);
                if (selectionProvided && !indexes.Contains(index) && !shapeIds.Contains(shapeId))
                {
                    continue;
                }

                matchedSelection++;
                // The set keeps only the first occurrence of each id, while the list preserves
                // play order.
                if (shapeId > 0 && orderedShapeIdSet.Add(shapeId))
                {
                    orderedShapeIds.Add(shapeId);
                }
            }

            if (selectionProvided && matchedSelection == 0)
            {
                result.Error = "所选动画已变化，请刷新时间轴后重试";
                return result;
            }

            // Fewer than two distinct shapes is reported as success with nothing changed.
            if (orderedShapeIds.Count < 2)
            {
                result.Success = true;
                result.Message = "只有一个动画对象，无需调整图层";
                return result;
            }

            // This matters mainly when no selection was sent, since every animated shape on the
            // slide is then included.
            if (orderedShapeIds.Count > AnimationTimelineBatchSelectionLimit)
            {
                result.Error = $"一次最多智能调整 {AnimationTimelineBatchSelectionLimit} 个动画对象";
                return result;
            }

            var shapes = new List<dynamic>();
            foreach (var shapeId in orderedShapeIds)
            {
                var shape = FindShapeById(slide.Shapes, shapeId);
                if (shape is not null)
                {
                    shapes.Add(shape);
                }
            }

            // Shapes that cannot be found are skipped silently, as long as at least two remain.
            if (shapes.Count < 2)
            {
                result.Error = "未找到足够的动画对象，请刷新时间轴后重试";
                return result;
            }

            // Bringing each shape to front in play order leaves the last-played shape on top.
            // Example: ids 5, 2, 9 end with 9 topmost, 2 beneath it and 5 beneath both.
            const int msoBringToFront = 0;
            TryStartTimelineUndoEntry();
            foreach (var shape in shapes)
            {
                shape.ZOrder(msoBringToFront);
            }

            result.Success = true;
            result.Message = $"已按动画顺序调整 {shapes.Count} 个对象；后播放对象位于上层";
        }
        catch (Exception exception)
        {
            result.Error = $"按动画顺序调整图层失败：{exception.Message}";
        }

        return result;
    }

}
