/*
 * Renames or selects a shape, looked up by id on the slide shown in the active window. Both
 * methods return a mutation result that holds either an error message or, on success, a freshly
 * read timeline state from GetAnimationTimeline. Exceptions raised by the PowerPoint calls are
 * caught and returned as error text rather than thrown.
 */
using System;
using System.Linq;
using System.Text.Json;
using SyvaRix.Models;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public AnimationTimelineMutationResult RenameAnimationTimelineShape(AnimationTimelineRenameRequest request)
        {
            var result = new AnimationTimelineMutationResult();
            if (!Connect(false))
            {
                result.Error = "未连接到当前 PowerPoint 演示文稿";
                return result;
            }

            // A null name becomes empty, so null and whitespace-only names are both rejected after
            // trimming.
            var name = (request.Name ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                result.Error = "对象名称不能为空";
                return result;
            }

            // Overlong names are cut to the first 255 characters: a 300-character name keeps
            // characters 0 through 254.
            if (name.Length > 255)
            {
                name = name.Substring(0, 255);
            }

            try
            {
                var slide = Application.ActiveWindow.View.Slide;
                var shape = FindShapeById(slide.Shapes, request.ShapeId);
                if (shape == null)
                {
                    result.Error = "未找到要命名的对象，请刷新时间轴后重试";
                    return result;
                }

                // Reached only after the shape lookup succeeds and just before the name is
                // assigned.
                TryStartTimelineUndoEntry();
                shape.Name = name;
                result.Success = true;
                // The state is re-read after the rename so the returned timeline shows the new
                // name.
                result.State = GetAnimationTimeline();
                return result;
            }
            catch (Exception ex)
            {
                result.Error = "重命名对象失败：" + ex.Message;
                return result;
            }
        }

        public AnimationTimelineMutationResult SelectAnimationTimelineShape(int shapeId)
        {
            var result = new AnimationTimelineMutationResult();
            if (!Connect(false))
            {
                result.Error = "未连接到当前 PowerPoint 演示文稿";
                return result;
            }

            try
            {
                var slide = Application.ActiveWindow.View.Slide;
                var shape = FindShapeById(slide.Shapes, shapeId);
                if (shape == null)
                {
                    result.Error = "未找到对应对象";
                    return result;
                }

                // Unlike rename, selection starts no timeline undo entry.
                shape.Select();
                result.Success = true;
                result.State = GetAnimationTimeline();
                return result;
            }
            catch (Exception ex)
            {
                result.Error = "选中对象失败：" + ex.Message;
                return result;
            }
        }
    }
}
