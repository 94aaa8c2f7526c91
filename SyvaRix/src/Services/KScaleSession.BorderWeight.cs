/*
 * Steps the outline weight of every snapshotted shape up or down by LineWeightStep. The step runs
 * only while the session is active and CanAdjustRoundedRectangles holds, and it sets _isScaling
 * for its whole run and clears it in finally, so a call made while a step is still running returns
 * NotApplied. A helper here zeroes the character, line and paragraph-after spacing offsets.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    public ShapeStyleAdjustmentResult StepBorderWeight(int direction)
    {
        if (!Active || _isScaling || !CanAdjustRoundedRectangles)
        {
            return ShapeStyleAdjustmentResult.NotApplied("边框", SnapshotCount, "pt");
        }

        // Only the sign of direction counts, so -5 and -1 give the same step.
        var step = Math.Sign(direction);
        if (step == 0)
        {
            return ShapeStyleAdjustmentResult.NotApplied("边框", SnapshotCount, "pt");
        }

        _isScaling = true;
        try
        {
            var adjustedCount = 0;
            var appliedWeight = 0.0;

            foreach (var snapshot in _snapshots)
            {
                try
                {
                    dynamic line = snapshot.Shape.Line;
                    // A hidden outline counts as weight 0, whatever Weight still holds.
                    var isVisible = Convert.ToInt32(line.Visible) != msoFalse;
                    var currentWeight = isVisible ? Math.Max(0, Convert.ToDouble(line.Weight)) : 0;
                    // For example, a visible 2pt line with step +1 becomes 2 + LineWeightStep, a
                    // hidden line with step +1 gets DefaultLineWeight, and a hidden line with step
                    // -1 gets 0 and stays hidden.
                    var newWeight = isVisible ? currentWeight + step * LineWeightStep : (step > 0 ? DefaultLineWeight : 0d);

                    // A weight of zero or less hides the outline instead of writing that weight.
                    if (newWeight <= 0)
                    {
                        line.Visible = msoFalse;
                    }
                    else
                    {
                        // A line that was hidden is given theme accent 1 at brightness 0 before it
                        // is shown.
                        if (!isVisible)
                        {
                            line.ForeColor.ObjectThemeColor = msoThemeAccent1;
                            line.ForeColor.Brightness = 0f;
                        }

                        line.Visible = msoTrue;
                        // The written weight is capped at 1584, but appliedWeight adds the
                        // uncapped value.
                        line.Weight = Math.Min(1584, newWeight);
                        appliedWeight += newWeight;
                    }

                    // Shapes whose outline ends hidden still count here but add 0, so one shape at
                    // 3pt and one hidden reports an average of 1.5.
                    adjustedCount++;
                }
                catch (Exception)
                {
                    // Skip this shape
                }
            }

            return adjustedCount > 0
                ? ShapeStyleAdjustmentResult.Applied("边框", adjustedCount, appliedWeight / adjustedCount, "pt")
                : ShapeStyleAdjustmentResult.NotApplied("边框", SnapshotCount, "pt");
        }
        finally
        {
            _isScaling = false;
        }
    }

    private void ResetTextSpacingOffsets()
    {
        _characterSpacingOffset = 0;
        _lineSpacingOffset = 0;
        _paragraphAfterOffset = 0;
    }
}
