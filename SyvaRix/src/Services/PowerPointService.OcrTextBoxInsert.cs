/*
 * Shape lookup, naming and the batch entry point for inserting OCR text. FindShape scans a slide
 * for a shape by id and keeps the first name match as a fallback. UniqueShapeName calls FindShape
 * to build an unused name from a prefix and the current time. InsertOcrTextBoxes groups placements
 * by SourceKey, builds one PptOcrImageSource per group from that group's first placement, and adds
 * up the counters returned by InsertOcrTextBoxesForSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static object FindShape(object slide, int shapeId, string shapeName)
    {
        try
        {
            var count = Convert.ToInt32(((dynamic)slide).Shapes.Count);
            object nameMatch = null;
            for (var i = 1; i <= count; i++)
            {
                var shape = ((dynamic)slide).Shapes.Item(i);
                try
                {
                    // An id match returns at once; a shapeId of 0 or less turns off id matching,
                    // which UniqueShapeName uses to search by name only.
                    if (shapeId > 0 && Convert.ToInt32(shape.Id) == shapeId)
                    {
                        return shape;
                    }
                }
                catch
                {
                }
                try
                {
                    // Only the first exact, case-sensitive name match is kept, and it is returned
                    // only if no id match turns up anywhere on the slide.
                    if (nameMatch is null && !string.IsNullOrWhiteSpace(shapeName) && string.Equals(Convert.ToString(shape.Name), shapeName, StringComparison.Ordinal))
                    {
                        nameMatch = shape;
                    }
                }
                catch
                {
                }
            }
            return nameMatch;
        }
        catch
        {
        }
        // Failure to read the shape count returns null, the same as "not found".
        return null;
    }

    private static string UniqueShapeName(object slide, string prefix)
    {
        var now = DateTime.Now;
        // The time of day is used down to milliseconds; for example, prefix P at 14:03:05.123
        // gives P_140305123, and clashes append _1, _2 and so on.
        var time = now.ToString("HHmmssfff");
        var name = prefix + "_" + time;
        var suffix = 1;
        while (FindShape(slide, 0, name) is not null)
        {
            name = $"{prefix}_{time}_{suffix++}";
        }
        return name;
    }

    public PptOcrInsertResult InsertOcrTextBoxes(IReadOnlyList<PptOcrTextPlacement> placements)
    {
        var result = new PptOcrInsertResult
        {
            RequestedTextBlocks = placements?.Count ?? 0
        };
        if (placements is null || placements.Count == 0)
        {
            return result;
        }

        // Placements with a null SourceKey join the empty-key group and are handled as one source.
        foreach (var group in placements.GroupBy(item => item.SourceKey ?? string.Empty))
        {
            var firstPlacement = group.First();
            var source = new PptOcrImageSource
            {
                PresentationFullName = firstPlacement.PresentationFullName,
                PresentationName = firstPlacement.PresentationName,
                SlideId = firstPlacement.SlideId,
                SlideIndex = firstPlacement.SlideIndex,
                ShapeId = firstPlacement.ShapeId,
                ShapeName = firstPlacement.ShapeName,
                SourceKey = group.Key,
                ZOrderPosition = firstPlacement.SourceZOrderPosition
            };
            var groupResult = InsertOcrTextBoxesForSource(source, group.ToArray());
            result.InsertedTextBlocks += groupResult.InsertedTextBlocks;
            result.FailedTextBlocks += groupResult.FailedTextBlocks;
            result.ReplacedTextBlocks += groupResult.ReplacedTextBlocks;
            if (!string.IsNullOrWhiteSpace(groupResult.Error))
            {
                // Only the last non-empty group error is kept, while the counts add up across all
                // groups.
                result.Error = groupResult.Error;
            }
        }
        return result;
    }
}
