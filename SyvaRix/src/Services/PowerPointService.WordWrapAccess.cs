/*
 * Tests for a text frame and reads or writes word wrap on a shape. The classic TextFrame is tried
 * before TextFrame2, and an exception is treated as "not available".
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// TextFrame and TextFrame2 are probed only when reading HasTextFrame throws; a readable 0
    /// returns false at once.
    /// </summary>
    private static bool TryHasTextFrame(object shapeObject)
    {
        dynamic shape = shapeObject;
        try
        {
            return Convert.ToInt32(shape.HasTextFrame) != 0;
        }
        catch
        {
        }

        try
        {
            _ = shape.TextFrame;
            return true;
        }
        catch
        {
        }

        try
        {
            _ = shape.TextFrame2;
            return true;
        }
        catch
        {
        }

        return false;
    }

    private static bool TryReadWordWrap(object shapeObject, out bool enabled)
    {
        dynamic shape = shapeObject;
        enabled = false;
        try
        {
            // Any nonzero value counts as enabled, msoTrue (-1) included.
            enabled = Convert.ToInt32(shape.TextFrame.WordWrap) != 0;
            return true;
        }
        catch
        {
        }

        try
        {
            enabled = Convert.ToInt32(shape.TextFrame2.WordWrap) != 0;
            return true;
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Writes both text frame forms, not just the first one that works, and returns true if either
    /// accepted the value.
    /// </summary>
    private static bool TrySetWordWrap(object shapeObject, bool enabled)
    {
        dynamic shape = shapeObject;
        int wordWrapValue = enabled ? msoTrue : msoFalse;
        bool applied = false;
        try
        {
            shape.TextFrame.WordWrap = wordWrapValue;
            applied = true;
        }
        catch
        {
        }

        try
        {
            shape.TextFrame2.WordWrap = wordWrapValue;
            applied = true;
        }
        catch
        {
        }

        return applied;
    }
}
