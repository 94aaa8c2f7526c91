/*
 * Decides whether a shape's fill would show, reading it through late-bound dynamic calls.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class KScaleSession {
    private sealed partial class ShapeSnapshot {
        private static bool HasVisibleFill(dynamic shape) {
            try {
                dynamic fill = shape.Fill;
                if (Convert.ToInt32(fill.Visible) == msoFalse) {
                    return false;
                }
                try {
                    // Transparency at or above 0.999 counts as invisible, so 1.0 gives false and
                    // 0.5 gives true.
                    return Convert.ToDouble(fill.Transparency) < 0.999;
                }
                catch {
                    // If transparency cannot be read, a fill that passed the Visible check counts
                    // as visible.
                    return true;
                }
            }
            catch {
                // Any failure reading Fill or Visible is treated as no visible fill.
                return false;
            }
        }
    }
}
