/*
 * Reports whether a late-bound shape holds text by trying four probes in order, each wrapped so
 * that an exception just moves on to the next.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    private sealed partial class ShapeSnapshot
    {
        private static bool HasAnyText(dynamic shape)
        {
            try
            {
                // Any HasText value other than msoFalse counts as text.
                if (Convert.ToInt32(shape.TextFrame.HasText) != msoFalse)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (Convert.ToInt32(shape.TextFrame2.HasText) != msoFalse)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                var value = Convert.ToString(shape.TextFrame2.TextRange.Text);
                // Text made only of whitespace counts as empty.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                var value = Convert.ToString(shape.TextFrame.TextRange.Text);
                return !string.IsNullOrWhiteSpace(value);
            }
            catch
            {
                // The final probe decides the result, so a shape whose every probe throws reports
                // no text.
                return false;
            }
        }
    }
}
