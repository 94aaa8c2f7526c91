/*
 * Makes each hidden shape on the active PowerPoint slide visible and counts totals, changes and
 * per-shape failures; an error outside the loop is swallowed, so callers get whatever counts were
 * reached.
 */
using System;

namespace SyvaRix.Services
{
    /// <summary>
    /// PowerPoint 兼容服务：只负责本机 PowerPoint 识别与当前页隐藏对象显示。
    /// </summary>
    public sealed partial class PowerPointService
    {
        public VisibilityResult ShowHiddenOnCurrentSlide()
        {
            var result = new VisibilityResult { Mode = "showHidden" };
            try
            {
                var slide = GetActiveSlide();
                // With no active slide, the result returns with all counts at zero.
                if (slide == null) return result;
                var shapes = slide.Shapes;
                result.TotalObjects = Convert.ToInt32(shapes.Count);
                // PowerPoint shape collections are 1-based, hence 1 through Count.
                for (var i = 1; i <= shapes.Count; i++)
                {
                    try
                    {
                        var shape = shapes.Item(i);
                        // Only a Visible value converting to 0 is treated as hidden.
                        if (Convert.ToInt32(shape.Visible) == 0)
                        {
                            shape.Visible = true;
                            result.UpdatedObjects++;
                        }
                    }
                    catch
                    {
                        // One failing shape is counted here without stopping the rest.
                        result.FailedObjects++;
                    }
                }
            }
            catch
            {
            }
            return result;
        }
    }
}
