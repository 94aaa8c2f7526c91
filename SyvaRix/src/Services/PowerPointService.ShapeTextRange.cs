/*
 * Gets a PowerPoint shape's text range over COM, trying TextFrame first, then TextFrame2, else
 * null.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static dynamic? GetShapeTextRange(dynamic shape)
    {
        dynamic? textFrame = null;
        try
        {
            // The flag is read as an integer, so msoTrue (-1) or any nonzero value passes.
            if (Convert.ToInt32(shape.HasTextFrame) != 0)
            {
                textFrame = shape.TextFrame;
                if (Convert.ToInt32(textFrame.HasText) != 0)
                {
                    return textFrame.TextRange;
                }
            }
        }
        catch
        {
        }
        finally
        {
            // The frame is released even when returning; its TextRange was already read.
            ReleaseComReference(textFrame);
        }

        // Errors above are swallowed, so a failing or empty classic frame falls through to this
        // second lookup.
        try
        {
            textFrame = shape.TextFrame2;
            if (Convert.ToInt32(textFrame.HasText) != 0)
            {
                return textFrame.TextRange;
            }
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(textFrame);
        }

        return null;
    }
}
