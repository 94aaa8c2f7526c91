/*
 * Builds a selection-pane style snapshot of the active PowerPoint slide. It reads the slide's
 * identity, then walks its shapes up to a fixed count limit and a 40 ms time budget, marking which
 * shapes are selected. The items are sorted topmost first and condensed into a revision string.
 * Success is set true only at the end of the full path; errors are reported through Error instead
 * of thrown.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.IO.Compression;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public AnimationTimelineLayerPaneState GetAdaptiveTouchSelectionPane()
    {
        var result = new AnimationTimelineLayerPaneState();
        // When no presentation connection is available, the result carries only the Error message.
        if (!Connect(createIfMissing: false))
        {
            result.Error = "未连接到当前 PowerPoint 演示文稿";
            return result;
        }

        var stopwatch = Stopwatch.StartNew();
        try
        {
            dynamic active = Application.ActiveWindow;
            dynamic slide = active.View.Slide;
            result.SlideId = Convert.ToInt32(slide.SlideID, CultureInfo.InvariantCulture);
            result.SlideNumber = Convert.ToInt32(slide.SlideIndex, CultureInfo.InvariantCulture);
            result.SlideName = ReadStringProperty(slide, "Name", "幻灯片 " + result.SlideNumber);
            // Selected IDs are read once before the loop, and each shape is then checked against
            // them.
            var selectedIds = ReadSelectedTimelineShapeIds();
            dynamic shapes = slide.Shapes;
            result.TotalShapeCount = Convert.ToInt32(shapes.Count, CultureInfo.InvariantCulture);
            var readLimit = Math.Min(result.TotalShapeCount, AnimationTimelineLayerShapeLimit);
            // Shape collections are 1-based here, so i runs from 1 to readLimit inclusive.
            for (var i = 1; i <= readLimit; i++)
            {
                dynamic shape = shapes[i];
                var id = ReadIntProperty(shape, "Id", 0);
                // Shapes without a positive Id, including the fallback value 0, are left out of
                // Items.
                if (id <= 0)
                {
                    continue;
                }

                var type = ReadIntProperty(shape, "Type", 0);
                result.Items.Add(new AnimationTimelineLayerItem
                {
                    ShapeId = id,
                    Name = AnimationTimelineDisplayShapeName(shape, id),
                    ShapeType = type,
                    ShapeTypeName = AnimationTimelineShapeTypeName(type),
                    ZOrderPosition = ReadIntProperty(shape, "ZOrderPosition", i),
                    Selected = selectedIds.Contains(id)
                });
                // The budget is checked after each added item. Truncated is set only if shapes
                // remain: stopping at i=12 of 12 leaves it false.
                if (stopwatch.ElapsedMilliseconds >= 40)
                {
                    result.Truncated = i < result.TotalShapeCount;
                    break;
                }
            }

            // This also marks truncation when the count limit cut the loop short, even if the time
            // budget never triggered.
            if (result.TotalShapeCount > readLimit)
            {
                result.Truncated = true;
            }

            // Descending ZOrderPosition puts the topmost shape first.
            result.Items = result.Items
                .OrderByDescending(item => item.ZOrderPosition)
                .ToList();
            // The revision covers slide, count, IDs, order and names but not selection, for
            // example "256:2|5:2:Title|3:1:Box".
            var revision = new StringBuilder()
                .Append(result.SlideId)
                .Append(':')
                .Append(result.TotalShapeCount);
            foreach (var item in result.Items)
            {
                revision.Append('|')
                    .Append(item.ShapeId)
                    .Append(':')
                    .Append(item.ZOrderPosition)
                    .Append(':')
                    .Append(item.Name);
            }
            result.Revision = revision.ToString();
            result.ElapsedMilliseconds = (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds);
            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            // Items gathered before the failure stay in the returned result.
            result.Error = "读取选择窗格失败：" + ex.Message;
            result.ElapsedMilliseconds = (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds);
            return result;
        }
    }
}
