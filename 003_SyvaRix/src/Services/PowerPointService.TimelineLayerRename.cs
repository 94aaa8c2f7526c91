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

        List<int> shapeIds = NormalizeAnimationTimelineShapeIds(request?.ShapeIds);
        string text = (request?.BaseName ?? string.Empty).Trim();
        if (shapeIds.Count == 0 || text.Length == 0)
        {
            result.Error = ((shapeIds.Count == 0) ? "请先选择要命名的对象" : "批量名称不能为空");
        }
        else
        {
            if (text.Length > 220)
            {
                text = text.Substring(0, 220);
            }

            int num = Math.Max(0, request?.StartNumber ?? 1);
            int num2 = Math.Max(1, Math.Min(4, request?.Digits ?? 2));
            try
            {
                dynamic value = Application.ActiveWindow.View.Slide;
                List<object> list = new List<object>();
                foreach (int item in shapeIds)
                {
                    dynamic val = FindShapeById(value.Shapes, item);
                    if (val != null)
                    {
                        list.Add(val);
                    }
                }

                if (list.Count == 0)
                {
                    result.Error = "未找到对应对象";
                }
                else
                {
                    HashSet<int> hashSet = new HashSet<int>(shapeIds);
                    HashSet<string> hashSet2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    dynamic shapes = value.Shapes;
                    int count = Convert.ToInt32(shapes.Count, CultureInfo.InvariantCulture);
                    for (int i = 1; i <= Math.Min(count, 1200); i++)
                    {
                        dynamic shape = shapes[i];
                        if (!hashSet.Contains(ReadIntProperty(shape, "Id", 0)))
                        {
                            hashSet2.Add(ReadStringProperty(shape, "Name", string.Empty));
                        }
                    }

                    TryStartTimelineUndoEntry();
                    foreach (dynamic item2 in list)
                    {
                        string text2;
                        do
                        {
                            text2 = text + " " + num.ToString("D" + num2, CultureInfo.InvariantCulture);
                            num++;
                        }
                        while (hashSet2.Contains(text2));

                        if (text2.Length > 255)
                        {
                            text2 = text2.Substring(0, 255);
                        }

                        item2.Name = text2;
                        hashSet2.Add(text2);
                    }

                    ReselectAnimationTimelineShapes(value, shapeIds);
                    result.Success = true;
                    result.State = GetAnimationTimelineLayerPane();
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Error = "批量命名失败：" + ex.Message;
                return result;
            }
        }

        return result;
    }
}
