/*
 * Holds the shared constants, small records and helpers the service uses to run commands and build
 * the keyboard state it reports. State builds an AdaptiveTouchKeyboardState from the caller's
 * context values plus the service's current colour, selection and object fields, and stamps each
 * result with a new revision. ExecuteSimple pairs an action with its reply message;
 * ExecuteContinuousSimple does the same after opening an undo entry.
 */
namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private static readonly TimeSpan ContinuousGestureTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Command names matched exactly and case-sensitively; they cover colour, gradient, line,
    /// shadow, text spacing, zoom and layer adjustments.
    /// </summary>
    private static readonly HashSet<string> ContinuousPropertyCommands = new(StringComparer.Ordinal)
    {
        "applyColor", "applyThemeColorTone", "setFillColor", "setFillTransparency", "gradientStopMove", "gradientStopColor",
        "setGradientAngle", "gradientStopTransparency", "textGradientStopTransparency", "setLineColor", "setLineTransparency",
        "setLineWeight", "setShadowColor", "setShadowTransparency", "setShadowSize", "setShadowBlur", "setShadowAngle",
        "setShadowDistance", "setTextColor", "setTextFillColor", "setTextGradientAngle", "textGradientStopMove",
        "textGradientStopColor", "setFontSize", "setLineSpacing", "setCharacterSpacing", "setSpaceBefore", "setSpaceAfter",
        "zoomBy", "layerForward", "layerBackward", "bringFront", "sendBack"
    };

    private static readonly CanvasMetrics DefaultCanvasMetrics = new(960, 540);

    private sealed record CanvasMetrics(double Width, double Height);

    /// <summary>
    /// Ties a captured move state and its objects to the window handle and selection signature they
    /// were taken from.
    /// </summary>
    private sealed record ObjectMoveSession(
        long WindowHandle,
        string SelectionSignature,
        AdaptiveTouchObjectMoveState Movement,
        IReadOnlyList<AdaptiveTouchMoveObject> Objects);

    /// <summary>
    /// Deletes every shape in the active window's selection through its ShapeRange and returns a
    /// fixed confirmation.
    /// </summary>
    private string DeleteSelection()
    {
        dynamic selection = _ppt.Application.ActiveWindow.Selection;
        dynamic shapes = selection.ShapeRange;
        shapes.Delete();
        return "已删除选中对象";
    }

    private string ExecuteContinuousSimple(Action action, string message)
    {
        // The undo entry is started before the action runs, so the change is recorded in it.
        StartUndoEntryForContinuousChange();
        return ExecuteSimple(action, message);
    }

    private static string ExecuteSimple(Action action, string message)
    {
        action();
        return message;
    }

    private AdaptiveTouchKeyboardState State(
        string context,
        string contextLabel,
        string ringMode,
        string ringLabel,
        bool connected,
        bool slideShowActive,
        int slideIndex,
        int slideCount,
        int zoomPercent,
        int selectionCount,
        string detail,
        string selectionKey = "",
        int textLineCount = 0)
    {
        // The provider is read on each call, so each state reflects its current value.
        // colorWheelSupported also needs a text, textBox, shape or image context.
        var colorWheelEnabled = _colorWheelEnabledProvider();
        var colorWheelSupported = _colorWheelEnabledProvider() && context is "text" or "textBox" or "shape" or "image";
        // ObjectMove is sent only for textBox, shape and image contexts, and ObjectProperties also
        // for text; other contexts get null even when the fields are set. Interlocked.Increment
        // gives every state a revision one above the last, even under concurrent calls.
        return new AdaptiveTouchKeyboardState(
            context,
            contextLabel,
            ringMode,
            ringLabel,
            connected,
            slideShowActive,
            slideIndex,
            slideCount,
            zoomPercent,
            selectionCount,
            selectionKey,
            textLineCount,
            detail,
            colorWheelEnabled,
            colorWheelSupported,
            _selectedColorHex,
            _themeColors,
            _usedColors,
            _selectionItems,
            _activeSelectionShapeId,
            _selectionItemsTruncated,
            ObjectMove: context is "textBox" or "shape" or "image" ? _currentObjectMoveState : null,
            ObjectProperties: context is "text" or "textBox" or "shape" or "image" ? _currentObjectProperties : null,
            Revision: Interlocked.Increment(ref _revision));
    }
}
