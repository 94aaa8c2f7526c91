/*
 * Works out where a selection of slide objects may be moved, then shifts them there.
 * CaptureMoveObjects reads each shape's id, position, size and rotation through late-bound COM
 * calls. CalculateSelectionMoveState folds these into one rotated bounding box and passes it, with
 * the canvas size, to CalculateObjectMoveState. TranslateMoveObjects later uses that state to move
 * every captured object by one shared offset. CaptureObjectMoveState chains the first two steps
 * for a live selection.
 */
namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private static AdaptiveTouchObjectMoveState CaptureObjectMoveState(object rangeObject, CanvasMetrics canvas) =>
        CalculateSelectionMoveState(canvas.Width, canvas.Height, CaptureMoveObjects(rangeObject));

    /// <summary>
    /// Walks the range from 1 to Count, since COM collections are 1-based. Any failure reading the
    /// range or a shape drops the whole capture to an empty list. CalculateSelectionMoveState turns
    /// that empty list into null, so a partly read selection gives no move state.
    /// </summary>
    private static IReadOnlyList<AdaptiveTouchMoveObject> CaptureMoveObjects(object rangeObject)
    {
        try
        {
            dynamic collection = rangeObject;
            int count = Convert.ToInt32(collection.Count);
            var result = new List<AdaptiveTouchMoveObject>(count);
            for (var index = 1; index <= count; index++)
            {
                dynamic shape = collection.Item(index);
                result.Add(new AdaptiveTouchMoveObject(
                    Convert.ToInt32(shape.Id),
                    Convert.ToDouble(shape.Left),
                    Convert.ToDouble(shape.Top),
                    Convert.ToDouble(shape.Width),
                    Convert.ToDouble(shape.Height),
                    Convert.ToDouble(shape.Rotation)));
            }

            return result;
        }
        catch
        {
            return Array.Empty<AdaptiveTouchMoveObject>();
        }
    }

    internal static AdaptiveTouchObjectMoveState? CalculateSelectionMoveState(double slideWidth, double slideHeight, IReadOnlyList<AdaptiveTouchMoveObject> objects)
    {
        // Empty input gives no move state, and so do two entries with the same ShapeId.
        if (objects.Count == 0 || objects.Select(item => item.ShapeId).Distinct().Count() != objects.Count)
        {
            return null;
        }

        var minLeft = double.PositiveInfinity;
        var minTop = double.PositiveInfinity;
        var maxRight = double.NegativeInfinity;
        var maxBottom = double.NegativeInfinity;
        foreach (var item in objects)
        {
            // Any non-finite value, or a negative width or height, also gives null instead of a
            // box built from bad numbers.
            if (!double.IsFinite(item.Left) || !double.IsFinite(item.Top) ||
                !double.IsFinite(item.Width) || !double.IsFinite(item.Height) ||
                !double.IsFinite(item.Rotation) || item.Width < 0 || item.Height < 0)
            {
                return null;
            }

            // Builds the axis-aligned box of a shape rotated about its centre: |cos|·w + |sin|·h
            // wide and |sin|·w + |cos|·h high. For Left 0, Top 0, 100 by 50 at 90°, the centre is
            // (50, 25) and the box is 50 wide and 100 high, spanning 25..75 across and -25..75
            // down.
            var radians = item.Rotation * Math.PI / 180;
            var cosine = Math.Abs(Math.Cos(radians));
            var sine = Math.Abs(Math.Sin(radians));
            var width = cosine * item.Width + sine * item.Height;
            var height = sine * item.Width + cosine * item.Height;
            var centerX = item.Left + item.Width / 2;
            var centerY = item.Top + item.Height / 2;
            minLeft = Math.Min(minLeft, centerX - width / 2);
            maxRight = Math.Max(maxRight, centerX + width / 2);
            minTop = Math.Min(minTop, centerY - height / 2);
            maxBottom = Math.Max(maxBottom, centerY + height / 2);
        }

        // The union box of all objects is passed on as left, top, width and height.
        return CalculateObjectMoveState(slideWidth, slideHeight, minLeft, minTop, maxRight - minLeft, maxBottom - minTop);
    }

    internal static IReadOnlyList<AdaptiveTouchMoveObject> TranslateMoveObjects(IReadOnlyList<AdaptiveTouchMoveObject> objects, AdaptiveTouchObjectMoveState movement, double x, double y)
    {
        // A non-finite x or y throws; values that are finite but out of range are handled by the
        // clamps below.
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            throw new ArgumentOutOfRangeException(nameof(x));
        }

        // x and y are fractions clamped to 0..1. Lerp turns them into a left and top inside the
        // state's MinLeft..MaxLeft and MinTop..MaxTop ranges. The difference from the box's
        // current Left and Top is the offset.
        var desiredLeft = Lerp(movement.MinLeft, movement.MaxLeft, Math.Clamp(x, 0, 1));
        var desiredTop = Lerp(movement.MinTop, movement.MaxTop, Math.Clamp(y, 0, 1));
        var deltaX = desiredLeft - movement.Left;
        var deltaY = desiredTop - movement.Top;
        // Every object moves by the same offset, so their layout relative to each other is kept.
        // The input list is left unchanged and a new array of copies is returned.
        return objects.Select(item => item with
        {
            Left = item.Left + deltaX,
            Top = item.Top + deltaY
        }).ToArray();
    }
}
