/*
 * Starts an object-move gesture. It requires a shapes selection with a non-empty scope signature,
 * then captures the shapes and canvas metrics and computes the initial movement state. Only after
 * these checks does it open an undo entry and store the ObjectMoveSession, which MoveObject later
 * reads and EndObjectMove clears.
 */
using System.Threading.Channels;
using System.Text.Json;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private string BeginObjectMove()
    {
        // The session is cleared first, so every early return leaves no session behind.
        _objectMoveSession = null;
        dynamic app = _ppt.Application;
        object activeWindow = app.ActiveWindow;
        object activePresentation = app.ActivePresentation;
        dynamic selection = ((dynamic)activeWindow).Selection;
        if (Convert.ToInt32(selection.Type) != SelectionShapes)
        {
            return "请先选择要移动的对象";
        }

        object shapeRange = selection.ShapeRange;
        var scope = ReadObjectMoveScope(activePresentation, activeWindow, shapeRange);
        if (string.IsNullOrEmpty(scope))
        {
            return "当前对象暂不支持移动";
        }

        var canvas = GetCanvasMetrics(activePresentation, activeWindow);
        var shapes = CaptureMoveObjects(shapeRange);
        var initialState = CalculateSelectionMoveState(canvas.Width, canvas.Height, shapes);
        if (initialState is null)
        {
            return "无法读取当前对象位置";
        }

        // The undo entry opens only after every check has passed, just before the session is
        // stored.
        _ppt.StartNewUndoEntry();
        _objectMoveSession = new ObjectMoveSession(
            ReadWindowHandle(activeWindow),
            scope,
            initialState,
            shapes);
        _transientInteractionLastActivityUtc = DateTime.UtcNow;
        return "已进入对象移动模式";
    }
}
