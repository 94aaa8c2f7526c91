/*
 * Sets a shape's width, height or both through late binding, then reads the size back to check it.
 * Mode "both" temporarily turns off the aspect-ratio lock so that setting one side does not
 * rescale the other. The finally block puts the original lock value back even when a set throws.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Returns false only when a COM call outside the lock handling throws. True with
    /// dimensionsVerified false means the sets ran but a read-back side differs by more than 0.25
    /// from the request, e.g. 100 requested and 100.3 read. A mode other than the three known
    /// strings sets nothing and still compares both sides.
    /// </summary>
    private static bool TryApplyUniformSize(
        object shapeObject,
        double width,
        double height,
        string mode,
        out bool aspectRatioUnlocked,
        out bool dimensionsVerified)
    {
        aspectRatioUnlocked = false;
        dimensionsVerified = false;
        bool lockWasEnabled = false;
        int originalLockAspectRatio = 0;
        dynamic shape = shapeObject;

        try
        {
            if (string.Equals(mode, "both", StringComparison.Ordinal))
            {
                try
                {
                    originalLockAspectRatio = Convert.ToInt32(shape.LockAspectRatio);
                    if (originalLockAspectRatio != 0)
                    {
                        shape.LockAspectRatio = msoFalse;
                        lockWasEnabled = true;
                        // Stays true after the finally restores the lock, so callers learn the
                        // lock was lifted for the change.
                        aspectRatioUnlocked = true;
                    }
                }
                catch
                {
                    // Keep going and set both dimensions anyway. The verification below
                    // still reports whether the shape matches the requested size.
                }
            }

            if (string.Equals(mode, "width", StringComparison.Ordinal) ||
                string.Equals(mode, "both", StringComparison.Ordinal))
            {
                shape.Width = width;
            }

            if (string.Equals(mode, "height", StringComparison.Ordinal) ||
                string.Equals(mode, "both", StringComparison.Ordinal))
            {
                shape.Height = height;
            }

            double actualWidth = Convert.ToDouble(shape.Width);
            double actualHeight = Convert.ToDouble(shape.Height);
            double tolerance = 0.25;
            // A side the mode did not touch counts as matching.
            bool widthMatches = string.Equals(mode, "height", StringComparison.Ordinal)
                || Math.Abs(actualWidth - width) <= tolerance;
            bool heightMatches = string.Equals(mode, "width", StringComparison.Ordinal)
                || Math.Abs(actualHeight - height) <= tolerance;
            dimensionsVerified = widthMatches && heightMatches;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (lockWasEnabled)
            {
                try
                {
                    shape.LockAspectRatio = originalLockAspectRatio;
                }
                catch
                {
                    // Restoring the original aspect-lock setting is best effort.
                }
            }
        }
    }
}
