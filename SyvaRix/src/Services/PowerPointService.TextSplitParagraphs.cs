/*
 * Walks a late-bound text range paragraph by paragraph, passing each to AddTextRangePart, and
 * returns an empty list if any step throws.
 */
using System.Collections.Concurrent;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static List<TextSplitPart> TryExtractParagraphParts(dynamic? textRangeObject)
    {
        var parts = new List<TextSplitPart>();

        try
        {
            dynamic paragraphsCollection = textRangeObject!.Paragraphs();
            dynamic paragraphCount = Convert.ToInt32(paragraphsCollection.Count);

            // Paragraph indexes start at 1, so the loop runs through the count inclusive.
            for (var pIndex = 1; pIndex <= paragraphCount; pIndex++)
            {
                dynamic paragraphRange = textRangeObject.Paragraphs(pIndex, 1);
                AddTextRangePart(parts, paragraphRange);
            }
        }
        catch
        {
            // Discarding parts already collected means a failure yields an empty list rather than
            // a partial split.
            parts.Clear();
        }

        return parts;
    }
}
