/*
 * Builds a snapshot of the active slide's shapes for a layer pane. It first counts how many
 * main-sequence effects target each shape id. It then lists the shapes with their name, type,
 * z-order position, animation count and whether each is selected. The list is sorted front-most
 * first and summarised in a revision string. Both scans are bounded by a count limit and a shared
 * time budget; hitting a limit or skipping a shape sets Truncated instead of failing.
 */
using System.Diagnostics;
using System.Globalization;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public AnimationTimelineLayerPaneState GetAnimationTimelineLayerPane()
    {
        var result = new AnimationTimelineLayerPaneState();
        // Only an existing connection is used. Without one, the result returns at once carrying
        // just the error text.
        if (!Connect(createIfMissing: false))
        {
            result.Error = "未连接到当前 PowerPoint 演示文稿";
            return result;
        }

        // One stopwatch covers both the effect scan and the shape scan, so the time budget is
        // shared between them rather than applied to each.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var slide = Application.ActiveWindow.View.Slide;
            result.SlideId = Convert.ToInt32(slide.SlideID, CultureInfo.InvariantCulture);
            result.SlideNumber = Convert.ToInt32(slide.SlideIndex, CultureInfo.InvariantCulture);
            result.SlideName = ReadStringProperty(slide, "Name", "幻灯片 " + result.SlideNumber);

            // The selection is read once up front. If it cannot be read, this comes back as an
            // empty set, so no item is marked Selected.
            var selectedShapeIds = ReadSelectedTimelineShapeIds();
            // Maps a shape id to the number of main-sequence effects on it. For example, a shape
            // with a fade and a fly-in maps to 2.
            var effectCounts = new Dictionary<int, int>();
            try
            {
                dynamic sequence = slide.TimeLine.MainSequence;
                int available = Convert.ToInt32(sequence.Count, CultureInfo.InvariantCulture);
                int pageLimit = Math.Min(available, AnimationTimelineLayerEffectLimit);
                for (int index = 1; index <= pageLimit; index++)
                {
                    int shapeId = 0;
                    try
                    {
                        // An effect whose shape cannot be read adds nothing to the counts; it only
                        // marks the pane as partial.
                        dynamic effect = GetSequenceEffect(sequence, index);
                        shapeId = ReadIntProperty(effect.Shape, "Id", 0);
                    }
                    catch
                    {
                        result.Truncated = true;
                    }
                    if (shapeId > 0)
                    {
                        effectCounts.TryGetValue(shapeId, out int count);
                        effectCounts[shapeId] = count + 1;
                    }
                    // The budget is checked after each effect, so at least one effect is always
                    // examined before the scan can stop.
                    if (stopwatch.ElapsedMilliseconds >= AnimationTimelineLayerScanTimeBudgetMs)
                    {
                        result.Truncated = true;
                        break;
                    }
                }
                // Effects past the limit are never counted, so their shapes may show fewer
                // animations than they really have.
                if (available > pageLimit) result.Truncated = true;
            }
            catch
            {
                // A failure reading the timeline does not fail the pane. Shapes are still listed
                // with whatever counts were gathered before the failure.
                result.Truncated = true;
            }

            dynamic shapes = slide.Shapes;
            result.TotalShapeCount = Convert.ToInt32(shapes.Count, CultureInfo.InvariantCulture);
            // The shape list is capped at AnimationTimelineLayerShapeLimit even when the slide
            // holds more shapes.
            int shapeLimit = Math.Min(result.TotalShapeCount, AnimationTimelineLayerShapeLimit);
            for (int index = 1; index <= shapeLimit; index++)
            {
                dynamic shape = shapes[index];
                int shapeId = ReadIntProperty(shape, "Id", 0);
                // Shapes without a positive id are left out. That makes Items shorter than
                // shapeLimit, which the check after the loop treats as truncation.
                if (shapeId <= 0) continue;
                effectCounts.TryGetValue(shapeId, out int effectCount);
                // ZOrderPosition falls back to the loop index when the property cannot be read.
                result.Items.Add(new AnimationTimelineLayerItem
                {
                    ShapeId = shapeId,
                    Name = AnimationTimelineDisplayShapeName(shape, shapeId),
                    ShapeType = ReadIntProperty(shape, "Type", 0),
                    ShapeTypeName = AnimationTimelineShapeTypeName(ReadIntProperty(shape, "Type", 0)),
                    ZOrderPosition = ReadIntProperty(shape, "ZOrderPosition", index),
                    HasAnimation = effectCount > 0,
                    AnimationCount = effectCount,
                    Selected = selectedShapeIds.Contains(shapeId)
                });
                if (stopwatch.ElapsedMilliseconds >= AnimationTimelineLayerScanTimeBudgetMs)
                {
                    result.Truncated = true;
                    break;
                }
            }
            // Truncated is set when shapes exist past the limit, or when fewer items were produced
            // than scanned. That covers skipped ids and a stop forced by the time budget.
            if (result.TotalShapeCount > shapeLimit || result.Items.Count < shapeLimit)
            {
                result.Truncated = true;
            }
            // The highest ZOrderPosition, the front-most shape, comes first.
            result.Items = result.Items.OrderByDescending(item => item.ZOrderPosition).ToList();
            // Example: slide id 256 with 3 shapes yields "256:3|7:3:Title|…". The string changes
            // whenever shape count, ids, stacking or names change.
            var revision = new System.Text.StringBuilder()
                .Append(result.SlideId).Append(':').Append(result.TotalShapeCount);
            foreach (var item in result.Items)
            {
                revision.Append('|').Append(item.ShapeId).Append(':').Append(item.ZOrderPosition).Append(':').Append(item.Name);
            }
            result.Revision = revision.ToString();
            // Clamped before the cast so a very long elapsed time cannot overflow int.
            result.ElapsedMilliseconds = (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds);
            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            // ElapsedMilliseconds is still reported on failure. Items may already hold the shapes
            // added before the exception.
            result.Error = "读取选择窗格失败：" + ex.Message;
            result.ElapsedMilliseconds = (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds);
            return result;
        }
    }
}
