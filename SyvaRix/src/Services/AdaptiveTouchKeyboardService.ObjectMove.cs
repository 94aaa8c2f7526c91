/*
 * Continues an object-move gesture started by BeginObjectMove. Each call first checks the session
 * against the live selection: it must be in the same window and be a shapes selection with the
 * same ReadObjectMoveScope signature, and a mismatch discards the session. The normalized target
 * goes through TranslateMoveObjects, together with the session's captured objects and movement
 * state, to produce an absolute Left and Top for each shape id. These are applied as increments
 * from the current positions.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Win32;
using QRCoder;
using SyvaRix.Models;
using WinFormsApplication = System.Windows.Forms.Application;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService {
    private string MoveObject(double normalizedX, double normalizedY) {
        if (_objectMoveSession == null) {
            return "请重新开始移动手势";
        }

        _transientInteractionLastActivityUtc = DateTime.UtcNow;
        var activeWindow = _ppt.Application.ActiveWindow;
        var windowHandle = ReadWindowHandle(activeWindow);
        // A stored handle of 0 skips the window-switch check.
        if (_objectMoveSession.WindowHandle != 0 && windowHandle != _objectMoveSession.WindowHandle) {
            _objectMoveSession = null;
            return "PPT 窗口已切换，请重新操作";
        }
        var selection = activeWindow.Selection;
        if (Convert.ToInt32(selection.Type) != SelectionShapes) {
            _objectMoveSession = null;
            return "选中对象已改变";
        }

        dynamic shapes = selection.ShapeRange;
        if (!string.Equals(
                ReadObjectMoveScope(_ppt.Application.ActivePresentation, activeWindow, shapes),
                _objectMoveSession.SelectionSignature,
                StringComparison.Ordinal)) {
            _objectMoveSession = null;
            return "选中对象已改变";
        }

        // Non-finite coordinates are rejected, but unlike the earlier checks this keeps the
        // session.
        if (!double.IsFinite(normalizedX) || !double.IsFinite(normalizedY)) {
            return "对象位置无效";
        }

        var x = Math.Clamp(normalizedX, 0d, 1d);
        var y = Math.Clamp(normalizedY, 0d, 1d);
        // The results are keyed by ShapeId and matched against each shape in the current range.
        var byId = TranslateMoveObjects(_objectMoveSession.Objects, _objectMoveSession.Movement, x, y)
            .ToDictionary(item => item.ShapeId);
        var count = Convert.ToInt32(shapes.Count);
        for (var index = 1; index <= count; index++) {
            dynamic shape = shapes.Item(index);
            var item = byId[Convert.ToInt32(shape.Id)];

            var deltaLeft = item.Left - Convert.ToDouble(shape.Left);
            var deltaTop = item.Top - Convert.ToDouble(shape.Top);
            // Differences below 0.001 points are skipped, so shapes already at their target
            // receive no COM call.
            if (Math.Abs(deltaLeft) >= 0.001) {
                shape.IncrementLeft(Convert.ToSingle(deltaLeft));
            }
            if (Math.Abs(deltaTop) >= 0.001) {
                shape.IncrementTop(Convert.ToSingle(deltaTop));
            }
        }

        Interlocked.Increment(ref _revision);
        // The status shows x and y formatted as whole percentages.
        return $"对象位置 {x:P0} · {y:P0}";
    }
}
