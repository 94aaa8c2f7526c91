/*
 * Steps the font size and the rounded-corner ratio of the snapshotted shapes. Each step adds to a
 * stored offset and applies the snapshot value plus that offset to every shape. The offset is kept
 * only when at least one shape took it, so a step that changes nothing does not move the baseline.
 * Both steps hold _isScaling until they finish, like the border step.
 */
using System;

namespace SyvaRix.Services;

/// <summary>
/// K 调节会话：基于选区快照，按方向步进调节字号（1pt）与圆角。
/// </summary>
public sealed partial class KScaleSession
{
    public ShapeStyleAdjustmentResult StepTextFontSize(int direction)
    {
        if (!Active || _isScaling || !CanAdjustTextFontSize)
        {
            return ShapeStyleAdjustmentResult.NotApplied("字号", SnapshotCount, "pt");
        }

        int sign = Math.Sign(direction);
        if (sign == 0)
        {
            return ShapeStyleAdjustmentResult.NotApplied("字号", SnapshotCount, "pt");
        }

        _isScaling = true;
        try
        {
            // The target is measured from each snapshot's size, not the current one; a snapshot of
            // 18pt with offset +2 and a step of 1 gives 21pt.
            double nextOffset = _fontSizeOffset + sign * FontSizeStep;
            int affected = 0;
            double resultTotal = 0;
            foreach (var snap in _snapshots)
            {
                // Only the target is clamped to 1..400, not the offset. Past a limit, further
                // steps still grow the offset while the size stays pinned, and the same number of
                // steps back are needed before the size moves again.
                double target = Math.Clamp(snap.FontSize + nextOffset, 1, 400);
                if (!ApplyFontSize(snap.Shape, target))
                {
                    continue;
                }
                // Writes the snapshot's width, height, left and top back after the font change.
                snap.RestoreGeometry();
                affected++;
                resultTotal += target;
            }

            if (affected == 0)
            {
                return ShapeStyleAdjustmentResult.NotApplied("字号", SnapshotCount, "pt");
            }

            _fontSizeOffset = nextOffset;
            return ShapeStyleAdjustmentResult.Applied("字号", affected, resultTotal / affected, "pt");
        }
        finally
        {
            _isScaling = false;
        }
    }

    /// <summary>
    /// Tries TextFrame2 first and then TextFrame, and returns false only when both writes throw.
    /// </summary>
    private static bool ApplyFontSize(dynamic shape, double value)
    {
        try
        {
            shape.TextFrame2.TextRange.Font.Size = value;
            return true;
        }
        catch
        {
        }

        try
        {
            shape.TextFrame.TextRange.Font.Size = value;
            return true;
        }
        catch
        {
        }

        return false;
    }

    public ShapeStyleAdjustmentResult StepRoundedCorners(int direction)
    {
        if (!Active || _isScaling || !CanAdjustRoundedRectangles)
        {
            return ShapeStyleAdjustmentResult.NotApplied("圆角", SnapshotCount, "%");
        }

        int sign = Math.Sign(direction);
        if (sign == 0)
        {
            return ShapeStyleAdjustmentResult.NotApplied("圆角", SnapshotCount, "%");
        }

        _isScaling = true;
        try
        {
            double nextOffset = _roundedCornerOffset + sign * RoundedCornerStep;
            int affected = 0;
            double resultTotal = 0;
            foreach (var snap in _snapshots)
            {
                // Shapes with no first adjustment captured are left out of the count.
                if (!snap.Adjustment1.HasValue)
                {
                    continue;
                }

                try
                {
                    // For example, a snapshot ratio of 0.1 with offset 0.05 writes 0.15 and
                    // reports 15%; results below 0 or above 1 are pinned to those bounds.
                    double ratio = Clamp(snap.Adjustment1.Value + nextOffset, 0, 1);
                    dynamic adjustments = snap.Shape.Adjustments;
                    // The Adjustments collection is indexed from 1, so this is the first
                    // adjustment.
                    adjustments[1] = ratio;
                    affected++;
                    resultTotal += ratio * 100;
                }
                catch (Exception)
                {
                }
            }

            if (affected == 0)
            {
                return ShapeStyleAdjustmentResult.NotApplied("圆角", SnapshotCount, "%");
            }

            _roundedCornerOffset = nextOffset;
            return ShapeStyleAdjustmentResult.Applied("圆角", affected, resultTotal / affected, "%");
        }
        finally
        {
            _isScaling = false;
        }
    }
}
