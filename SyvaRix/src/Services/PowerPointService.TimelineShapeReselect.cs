/*
 * Selection helpers shared by the timeline commands. They read the current selection into a set of
 * ids, normalize ids arriving in requests, and reselect shapes by id.
 */
using System.Drawing.Imaging;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private HashSet<int> ReadSelectedTimelineShapeIds()
    {
        var result = new HashSet<int>();

        try
        {
            dynamic selection = Application.ActiveWindow.Selection;

            dynamic selectedShapeRange;

            // If ChildShapeRange throws, the top-level ShapeRange is read instead.
            try
            {
                selectedShapeRange = selection.ChildShapeRange;
            }
            catch
            {
                selectedShapeRange = selection.ShapeRange;
            }

            // At most AnimationTimelineBatchSelectionLimit selected shapes are read.
            var count = Math.Min(
                Convert.ToInt32(selectedShapeRange.Count, CultureInfo.InvariantCulture),
                AnimationTimelineBatchSelectionLimit);

            for (var index = 1; index <= count; index++)
            {
                var shapeId = ReadIntProperty(selectedShapeRange[index], "Id", 0);

                if (shapeId > 0)
                {
                    result.Add(shapeId);
                }
            }
        }
        catch
        {
        }

        // Any failure leaves the ids gathered so far, which is an empty set when nothing could be
        // read.
        return result;
    }

    private static List<int> NormalizeAnimationTimelineShapeIds(
        IEnumerable<int> source)
    {
        // A null source gives an empty list, and first-seen order is kept. Example: [3, 0, 3, -1,
        // 5] becomes [3, 5].
        return (source ?? Array.Empty<int>())
            .Where(shapeId => shapeId > 0)
            .Distinct()
            .Take(AnimationTimelineBatchSelectionLimit)
            .ToList();
    }

    private static int ReselectAnimationTimelineShapes(
        dynamic slide,
        IEnumerable<int> shapeIds)
    {
        var selected = 0;

        foreach (var shapeId in shapeIds)
        {
            // Ids with no matching shape are skipped and not counted.
            dynamic shape = FindShapeById(slide.Shapes, shapeId);

            if (shape == null)
            {
                continue;
            }

            try
            {
                // The first successful Select replaces the current selection. Later calls pass
                // msoFalse, so they add to it instead.
                if (selected == 0)
                {
                    shape.Select();
                }
                else
                {
                    shape.Select(msoFalse);
                }

                // A shape counts only after its Select call succeeds; failures are skipped
                // silently.
                selected++;
            }
            catch
            {
            }
        }

        return selected;
    }
}
