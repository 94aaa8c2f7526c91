/*
 * Commands on shapes picked by id on the active slide: selecting them, and moving them in the
 * stacking order. Both normalize the ids, locate shapes with FindShapeById, and finish through
 * ReselectAnimationTimelineShapes. Reordering maps a mode string to a ZOrder command. It sorts the
 * shapes so that applying the command one at a time keeps their stacking relative to each other.
 * It then returns the refreshed layer pane.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using SyvaRix.Models;
using QRCoder;
namespace SyvaRix.Services;
public sealed partial class PowerPointService
{
    public AnimationTimelineCommandResult SelectAnimationTimelineLayerShapes(AnimationTimelineShapeSelectionRequest? request)
    {
        var result = new AnimationTimelineCommandResult();
        if (!Connect(false))
        {
            result.Error = "未连接到当前 PowerPoint 演示文稿";
            return result;
        }
        var shapeIds = NormalizeAnimationTimelineShapeIds(request?.ShapeIds);
        if (shapeIds.Count == 0)
        {
            result.Error = "请先选择一个或多个对象";
            return result;
        }
        try
        {
            dynamic slide = Application.ActiveWindow.View.Slide;
            // This is the number of shapes actually selected. It is 0 when none were found or
            // every Select call failed.
            dynamic selectedCount = ReselectAnimationTimelineShapes(slide, shapeIds);
            if (selectedCount == 0)
            {
                result.Error = "未找到对应对象";
                return result;
            }
            result.Success = true;
            // Example message: "3 个对象已选中".
            result.Message = selectedCount + " 个对象已选中";
            return result;
        }
        catch (Exception ex)
        {
            result.Error = "选中对象失败：" + ex.Message;
            return result;
        }
    }
    public AnimationTimelineLayerMutationResult ReorderAnimationTimelineLayers(AnimationTimelineLayerReorderRequest? request)
    {
        var result = new AnimationTimelineLayerMutationResult();
        if (!Connect(false))
        {
            result.Error = "未连接到当前 PowerPoint 演示文稿";
            return result;
        }
        var shapeIds = NormalizeAnimationTimelineShapeIds(request?.ShapeIds);
        // The mode is trimmed and lower-cased, so " Front " is read as "front".
        string mode = (request?.Mode ?? string.Empty).Trim().ToLowerInvariant();
        // Any unknown mode maps to -1 and is rejected below.
        int commandMode = mode switch
        {
            "front" => msoBringToFront,
            "back" => msoSendToBack,
            "forward" => msoBringForward,
            "backward" => msoSendBackward,
            _ => -1
        };
        // An empty id list is reported before an unsupported mode.
        if (shapeIds.Count == 0 || commandMode < 0)
        {
            result.Error = shapeIds.Count == 0 ? "请先选择要调整的对象" : "不支持的图层顺序操作";
            return result;
        }
        try
        {
            dynamic slide = Application.ActiveWindow.View.Slide;
            var shapes = new List<dynamic>();
            foreach (var shapeId in shapeIds)
            {
                dynamic shape = FindShapeById(slide.Shapes, shapeId);
                if (shape != null)
                {
                    shapes.Add(shape);
                }
            }
            if (shapes.Count == 0)
            {
                result.Error = "未找到对应对象";
                return result;
            }
            // Front and backward move the lowest shape first. Example for front with selected
            // shapes at positions 2 and 5: bringing 2 forward and then 5 leaves 5 above 2, as
            // before. For backward with adjacent shapes at 3 and 4, moving 3 first stops 4 from
            // swapping places with it. Back and forward use the mirror order, highest first.
            if (mode == "front" || mode == "backward")
            {
                shapes = shapes.OrderBy(shape => ReadIntProperty(shape, "ZOrderPosition", 0)).ToList();
            }
            else
            {
                shapes = shapes.OrderByDescending(shape => ReadIntProperty(shape, "ZOrderPosition", 0)).ToList();
            }
            // Called before the first ZOrder change.
            TryStartTimelineUndoEntry();
            foreach (dynamic shape in shapes)
            {
                shape.ZOrder(commandMode);
            }
            // The selection is restored to the requested ids once every ZOrder call has run.
            ReselectAnimationTimelineShapes(slide, shapeIds);
            result.Success = true;
            result.State = GetAnimationTimelineLayerPane();
            return result;
        }
        catch (Exception ex)
        {
            result.Error = "调整图层顺序失败：" + ex.Message;
            return result;
        }
    }
}
