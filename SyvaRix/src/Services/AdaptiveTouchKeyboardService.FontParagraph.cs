/*
 * Applies text and paragraph formatting to the TextRange2 returned by GetSelectedTextRange2, which
 * throws when the selection holds no editable text. It also sends keystrokes to the running slide
 * show window. The formatting setters open a continuous-change undo entry before writing and
 * increment _revision afterwards.
 */
using System.Windows.Forms;
using SyvaRix.Utilities;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string SetFontSize(double value)
    {
        // The size is clamped to 5–400 points, so 500 is written as 400. The status shows up to
        // one decimal place.
        var size = Math.Clamp(value, 5, 400);
        dynamic selection = GetSelectedTextRange2();
        StartUndoEntryForContinuousChange();
        selection.Font.Size = size;
        Interlocked.Increment(ref _revision);
        return $"字号 {size:0.#} 磅";
    }

    private string SetParagraphNumber(double value, string property)
    {
        dynamic selection = GetSelectedTextRange2();
        StartUndoEntryForContinuousChange();
        // An unrecognised property name writes nothing, but the method still increments _revision
        // and reports success.
        switch (property)
        {
            case "lineSpacing":
                // Setting LineRuleWithin makes SpaceWithin count in lines rather than points. The
                // value is clamped to 0.5–3 lines.
                selection.ParagraphFormat.LineRuleWithin = MsoTrue;
                selection.ParagraphFormat.SpaceWithin = Math.Clamp(value, 0.5, 3);
                break;
            case "characterSpacing":
                selection.Font.Spacing = Math.Clamp(value, -5, 20);
                break;
            case "spaceBefore":
                selection.ParagraphFormat.SpaceBefore = Math.Clamp(value, 0, 72);
                break;
            case "spaceAfter":
                selection.ParagraphFormat.SpaceAfter = Math.Clamp(value, 0, 72);
                break;
        }
        Interlocked.Increment(ref _revision);
        return "段落属性已更新";
    }

    /// <summary>
    /// Requires at least one slide show window. It activates the first window by its HWND and then
    /// sends the key sequence synchronously with SendKeys.SendWait. The caller's message is
    /// returned only when activation succeeds.
    /// </summary>
    private string ActivatePresentationInk(string keys, string message)
    {
        dynamic application = _ppt.Application;
        dynamic windows = application.SlideShowWindows;
        if (Convert.ToInt32(windows.Count) < 1) return "请先开始放映";
        dynamic window = windows.Item(1);
        var hwnd = (nint)Convert.ToInt64(window.HWND);
        if (!Win32.ActivateWindow(hwnd)) return "无法激活放映画面";
        SendKeys.SendWait(keys);
        return message;
    }
}
