/*
 * Shrinks an OCR text box's font until its rendered text bounds fit the placement box, within a
 * small tolerance.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void FitOcrTextToBox(dynamic textBox, PptOcrTextPlacement placement)
    {
        // Uses the placement's font size if it is positive, otherwise 76% of the box height, kept
        // within 5 to 96; for example, a height of 20 gives 15.2.
        double fontSize = Clamp(placement.FontSize > 0 ? placement.FontSize : placement.Height * 0.76, 5, 96);

        for (int attempt = 0; attempt < 16 && fontSize > 5; attempt++)
        {
            double boundedWidth = 0;
            double boundedHeight = 0;
            try { boundedWidth = Convert.ToDouble(textBox.TextFrame2.TextRange.BoundWidth); } catch { }
            try { boundedHeight = Convert.ToDouble(textBox.TextFrame2.TextRange.BoundHeight); } catch { }

            // A bound of zero, or one that failed to read, counts as fitting; the width may exceed
            // the box by 2% and the height by 8%.
            bool fits = (boundedWidth <= 0 || boundedWidth <= placement.Width * 1.02)
                && (boundedHeight <= 0 || boundedHeight <= placement.Height * 1.08);
            if (fits)
            {
                break;
            }

            // Each step shrinks the size by 8%, with a floor of 5.
            fontSize = Math.Max(5, fontSize * 0.92);
            try
            {
                textBox.TextFrame.TextRange.Font.Size = fontSize;
            }
            catch
            {
            }

            try
            {
                textBox.TextFrame2.TextRange.Font.Size = fontSize;
            }
            catch
            {
            }
        }
    }
}
