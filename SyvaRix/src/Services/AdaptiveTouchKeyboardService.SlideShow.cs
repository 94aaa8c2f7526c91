/*
 * Starts and ends a slide show through PowerPoint's COM objects. ExitShow ends the view of the
 * first slide show window, or reports that no show is running.
 */
using System;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string StartShow()
    {
        dynamic presentation = _ppt.Application.ActivePresentation;
        presentation.SlideShowSettings.Run();
        return "已开始放映";
    }

    private string ExitShow()
    {
        dynamic app = _ppt.Application;
        dynamic windows = app.SlideShowWindows;
        if (Convert.ToInt32(windows.Count) < 1)
        {
            return "当前没有放映";
        }

        dynamic view = windows.Item(1).View;
        view.Exit();
        return "已退出放映";
    }
}
