/*
 * Gives every selected PowerPoint shape that holds text the same tight layout: small fixed
 * margins, word wrap and no paragraph spacing.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public void CleanSelectedTextBoxes()
    {
        foreach (dynamic shape in GetSelectedShapes())
        {
            // An error on one shape is swallowed, so the rest of the selection is still processed.
            try
            {
                // These COM flags come back as integers, 0 meaning false.
                if (shape.HasTextFrame == 0 || shape.TextFrame.HasText == 0)
                {
                    continue;
                }

                // Margins are in points.
                shape.TextFrame.MarginLeft = 6;
                shape.TextFrame.MarginRight = 6;
                shape.TextFrame.MarginTop = 3;
                shape.TextFrame.MarginBottom = 3;
                shape.TextFrame.WordWrap = true;
                dynamic textRange = shape.TextFrame.TextRange;
                textRange.ParagraphFormat.SpaceBefore = 0;
                textRange.ParagraphFormat.SpaceAfter = 0;
            }
            catch
            {
            }
        }
    }
}
