/*
 * Splits slide text into TextSplitPart items: either one per non-whitespace character, paired with
 * its character range when the text object supplies one, or one per non-blank line with no range.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static List<TextSplitPart> ExtractCharacterParts(dynamic textRangeObject)
    {
        List<TextSplitPart> parts = new();
        dynamic fullText = Convert.ToString(textRangeObject.Text) ?? string.Empty;
        for (int i = 0; i < fullText.Length; i++)
        {
            dynamic value = fullText[i];
            if (char.IsWhiteSpace(value))
            {
                continue;
            }

            // Characters takes a 1-based start, so string index i maps to position i + 1.
            int start = i + 1;
            int length = 1;
            dynamic characterText = value.ToString();
            // A surrogate pair becomes one part; an emoji at indexes 4 and 5 gives start 5, length
            // 2, and i advances past index 5.
            if (char.IsHighSurrogate(value) && i + 1 < fullText.Length && char.IsLowSurrogate(fullText[i + 1]))
            {
                length = 2;
                characterText = value.ToString() + fullText[i + 1].ToString();
                i++;
            }

            object? chars = null;
            // If Characters throws, chars stays null and the part is still added.
            try { chars = textRangeObject.Characters(start, length); } catch { }
            parts.Add(new TextSplitPart(characterText, chars));
        }

        return parts;
    }
    private static List<TextSplitPart> SplitTextPartsByBreaks(string text)
    {
        List<TextSplitPart> parts = new();
        // CRLF, lone CR and vertical tab all become line breaks before splitting.
        foreach (string rawLine in text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u000B', '\n').Split('\n'))
        {
            string line = TrimSegmentText(rawLine);
            if (!string.IsNullOrWhiteSpace(line))
            {
                parts.Add(new TextSplitPart(line, null));
            }
        }

        return parts;
    }
}
