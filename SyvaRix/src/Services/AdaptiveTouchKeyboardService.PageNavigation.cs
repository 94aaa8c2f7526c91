/*
 * Steps the active presentation one slide forward or back through late-bound COM calls, driving a
 * running slide show if any, else the editing window, and returns short status text.
 */
using System;

namespace SyvaRix.Services
{
    internal sealed partial class AdaptiveTouchKeyboardService
    {
        #region 幻灯片翻页
        private string MovePage(int direction)
        {
            dynamic app = _ppt.Application;
            // A running slide show takes priority, and only its first window is moved.
            if (Convert.ToInt32(app.SlideShowWindows.Count) > 0)
            {
                dynamic view = app.SlideShowWindows.Item(1).View;
                if (direction > 0)
                    view.Next();
                else
                    view.Previous();
                return direction > 0 ? "下一页" : "上一页";
            }

            dynamic presentation = app.ActivePresentation;
            dynamic window = app.ActiveWindow;
            int count = Convert.ToInt32(presentation.Slides.Count);
            int current = Convert.ToInt32(window.View.Slide.SlideIndex);
            // Clamping keeps the target within 1..count, so slide 1 with direction -1 stays on 1.
            dynamic target = Math.Clamp(current + direction, 1, Math.Max(1, count));
            window.View.GotoSlide(target);
            return $"第 {target} / {count} 页";
        }
        #endregion
    }
}
