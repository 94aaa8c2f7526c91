/*
 * Zooms PowerPoint by steps: ExecuteQuickZoomSteps turns a value into up to three steps and calls
 * ExecuteQuickZoom once per step, which presses keypad plus or minus in the first slide show
 * window, or adjusts the active window's zoom through AdjustZoom when no show is open.
 */
#pragma warning disable CA1416
using SyvaRix.Utilities;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string AdjustZoom(int direction)
    {
        dynamic window = _ppt.Application.ActiveWindow;
        int zoom = Convert.ToInt32(window.View.Zoom);
        // At 160% or above a step is 10 points, below it 5; e.g. 160 with direction -1 gives 150,
        // then clamped to 10–400.
        int delta = direction * (zoom >= 160 ? 10 : 5);
        int newZoom = Math.Clamp(zoom + delta, 10, 400);
        window.View.Zoom = newZoom;
        return $"页面缩放 {newZoom}%";
    }

    private string ExecuteQuickZoom(int direction)
    {
        var slideShowWindows = _ppt.Application.SlideShowWindows;
        if (Convert.ToInt32(slideShowWindows.Count) < 1)
        {
            return AdjustZoom(direction);
        }

        var slideShowWindow = slideShowWindows.Item(1);
        IntPtr hwnd = new IntPtr(Convert.ToInt64(slideShowWindow.HWND));
        if (!Win32.ActivateWindow(hwnd))
        {
            return "无法激活放映画面";
        }

        SendKeys.SendWait(direction > 0 ? "{ADD}" : "{SUBTRACT}");
        return direction > 0 ? "放映画面已放大" : "放映画面已缩小";
    }

    private string ExecuteQuickZoomSteps(double value)
    {
        // E.g. 2.6 rounds to 3 and -7 clamps to -3; zero returns an empty message without zooming.
        int steps = Math.Clamp((int)Math.Round(value), -3, 3);
        if (steps == 0)
        {
            return "";
        }

        string lastMessage = "";
        for (int index = 0; index < Math.Abs(steps); index++)
        {
            lastMessage = ExecuteQuickZoom(Math.Sign(steps));
        }

        return lastMessage;
    }
}
