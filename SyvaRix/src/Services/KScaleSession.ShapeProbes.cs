/*
 * Probes used when a shape is captured. Each one wraps a dynamic COM read in try/catch and turns a
 * failure into 0 or false, so none of them throws to its caller.
 */
using System;
using System.Runtime.InteropServices;

namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    private sealed partial class ShapeSnapshot
    {
        private static double ReadFontSize(dynamic shape)
        {
            // Unlike the spacing readers, this tries TextFrame2 before TextFrame; 0 means no
            // usable size.
            if (TryReadDouble(() => shape.TextFrame2.TextRange.Font.Size, out var size) && size > 0) return size;
            if (TryReadDouble(() => shape.TextFrame.TextRange.Font.Size, out size) && size > 0) return size;
            return 0;
        }

        private static bool IsRoundedRectangleShape(dynamic shape)
        {
            try
            {
                return Convert.ToInt32(shape.AutoShapeType) == msoShapeRoundedRectangle;
            }
            catch
            {
                return false;
            }
        }

        private static int ReadShapeType(dynamic shape)
        {
            try
            {
                return Convert.ToInt32(shape.Type);
            }
            catch
            {
                return 0;
            }
        }

        private static bool HasAnyTextFrame(dynamic shape)
        {
            try
            {
                // A HasTextFrame equal to msoFalse does not end the check. The code falls through
                // and probes both text ranges directly, and a range that can be read counts as a
                // text frame.
                if (Convert.ToInt32(shape.HasTextFrame) != msoFalse)
                    return true;
            }
            catch
            {
                // Some shape types expose TextFrame even when HasTextFrame is unavailable.
            }

            try
            {
                _ = shape.TextFrame2.TextRange;
                return true;
            }
            catch
            {
            }

            try
            {
                _ = shape.TextFrame.TextRange;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
