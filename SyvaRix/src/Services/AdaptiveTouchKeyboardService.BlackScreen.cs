/*
 * Toggles the first PowerPoint slide show window between black screen and normal display,
 * returning a Chinese status message, or a prompt to start the show if none is running.
 */
using System.Text.Json;
using System.Threading.Channels;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string ToggleBlackScreen()
    {
        dynamic slideShow = _ppt.Application.SlideShowWindows;
        if (Convert.ToInt32(slideShow.Count) < 1)
        {
            return "请先开始放映";
        }

        dynamic view = slideShow.Item(1).View;
        int state = Convert.ToInt32(view.State);
        // Only state 3 returns to 1; any other state, including a paused show, is switched to 3.
        view.State = state == 3 ? 1 : 3;
        return state == 3 ? "已恢复画面" : "已切换黑屏";
    }
}
