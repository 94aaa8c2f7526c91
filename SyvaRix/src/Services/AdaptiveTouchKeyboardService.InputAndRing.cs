/*
 * Drives PowerPoint from remote input: mouse clicks at the current cursor, Unicode text, virtual
 * keys, redo, and ring steps dispatched by the state's RingMode. TryGetActivePptWindow picks the
 * target window and prefers a running slide show over the editing window. An active input-pointer
 * interaction supplies a cached handle and bounds instead. BeginRingInteraction snapshots the
 * state, ExecuteRingSteps reuses that snapshot for every step, and EndRingInteraction clears it.
 */
using System;
using System.Drawing;
using System.Linq;
using SyvaRix.Utilities;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string ClickInputPointer()
    {
        var windowHandle = _inputPointerWindowHandle;
        var bounds = _inputPointerBounds;
        // During an active pointer interaction, the handle and bounds cached by
        // BeginInputPointerInteraction are used. Otherwise they are looked up fresh.
        if (!_inputPointerInteractionActive && !TryGetActivePptWindow(out windowHandle, out bounds)) return "无法定位 PowerPoint 窗口";
        var cursor = Win32.GetCursorScreenPosition();
        // The click is sent only while the cursor lies inside the target window's rectangle.
        if (!Contains(bounds, cursor)) return "指针不在 PowerPoint 窗口内";
        if (!Win32.ActivateWindow(windowHandle)) return "无法激活 PowerPoint 窗口";
        return Win32.ClickLeftMouse() ? "已单击" : "单击发送失败";
    }

    private string InputText(string text)
    {
        // Rejects empty text, text longer than 512 characters, and text containing any control
        // character, such as a newline or tab.
        if (string.IsNullOrEmpty(text) || text.Length > 512 || text.Any(character => character == '\0' || char.IsControl(character)))
            return "文字输入无效";
        if (!_ppt.IsTextEditing()) return "请先进入文本编辑";
        if (!TryGetActivePptWindow(out var windowHandle, out _) || !Win32.ActivateWindow(windowHandle)) return "无法激活 PowerPoint 窗口";
        return Win32.SendUnicodeText(text) ? $"已输入 {text.Length} 个字符" : "文字输入失败";
    }

    private string SendInputKey(ushort virtualKey, string message)
    {
        if (!_ppt.IsTextEditing()) return "请先进入文本编辑";
        if (!TryGetActivePptWindow(out var windowHandle, out _) || !Win32.ActivateWindow(windowHandle)) return "无法激活 PowerPoint 窗口";
        return Win32.SendVirtualKey(virtualKey) ? message : "按键发送失败";
    }

    /// <summary>
    /// On any COM failure, or when the HWND is zero, this returns false with a zero handle and
    /// default bounds.
    /// </summary>
    private bool TryGetActivePptWindow(out nint windowHandle, out Win32.WindowRect bounds)
    {
        windowHandle = nint.Zero;
        bounds = default;
        try
        {
            dynamic slideShowWindows = _ppt.Application.SlideShowWindows;
            dynamic activeWindow = Convert.ToInt32(slideShowWindows.Count) > 0 ? slideShowWindows.Item(1) : _ppt.Application.ActiveWindow;
            windowHandle = (nint)Convert.ToInt64(activeWindow.HWND);
            return windowHandle != nint.Zero && Win32.GetWindowRect(windowHandle, out bounds);
        }
        catch { return false; }
    }

    /// <summary>
    /// The test is half-open, so right and bottom edges lie outside. With Left 0 and Right 100, x
    /// values 0–99 are inside.
    /// </summary>
    private static bool Contains(Win32.WindowRect bounds, Point point) =>
        point.X >= bounds.Left && point.X < bounds.Right && point.Y >= bounds.Top && point.Y < bounds.Bottom;

    private string Redo()
    {
        dynamic application = _ppt.Application;
        application.CommandBars.ExecuteMso("Redo");
        return "已还原";
    }

    private string ExecuteRing(AdaptiveTouchKeyboardState state, double value)
    {
        // Only the sign matters, so both 3.7 and 0.2 produce one forward step. Zero returns the
        // current label without acting.
        int sign = Math.Sign(value);
        if (sign == 0) return state.RingLabel;
        return state.RingMode switch
        {
            "pages" => MovePage(sign),
            "fontSize" => AdjustFontSize(sign),
            "objectSize" => ResizeSelection(sign),
            "zoom" => AdjustZoom(sign),
            _ => "当前状态不支持圆环操作"
        };
    }

    private string BeginRingInteraction()
    {
        // The snapshot's RingMode drives every later step until EndRingInteraction clears it.
        _ringInteractionState = CaptureState();
        _transientInteractionLastActivityUtc = DateTime.UtcNow;
        return "";
    }

    private string EndRingInteraction()
    {
        _ringInteractionState = null;
        return "";
    }

    private string ExecuteRingSteps(double value)
    {
        // The value is rounded and clamped to ±12 single steps. For example, -4.6 becomes five
        // backward steps.
        int steps = Math.Clamp((int)Math.Round(value), -12, 12);
        if (steps == 0) return _ringInteractionState?.RingLabel ?? "";
        // Without a prior BeginRingInteraction, a fresh state is captured for this call only.
        var state = _ringInteractionState ?? CaptureState();
        _transientInteractionLastActivityUtc = DateTime.UtcNow;
        string label = state.RingLabel;
        for (int index = 0; index < Math.Abs(steps); index++)
            label = ExecuteRing(state, Math.Sign(steps));
        return label;
    }
}
