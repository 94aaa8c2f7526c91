/*
 * Reads the host application's version for diagnostics and splits a text range into parts by
 * character, line or paragraph. When line or paragraph extraction yields fewer than two parts, the
 * raw text is split on breaks instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Returns empty if the application is not alive, reading the version throws, or the trimmed
    /// value is over 32 characters or has any character other than ASCII letters, digits, dots,
    /// underscores and hyphens.
    /// </summary>
    private string ReadHostVersionForDiagnostics()
    {
        try
        {
            if (!IsApplicationAlive(Application))
            {
                return string.Empty;
            }

            string version = Convert.ToString(Application.Version) ?? string.Empty;
            version = version.Trim();
            return version.Length <= 32 && version.All(IsDiagnosticVersionCharacter)
                ? version
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool IsDiagnosticVersionCharacter(char character)
    {
        return char.IsAsciiLetterOrDigit(character) ||
               character == '.' ||
               character == '_' ||
               character == '-';
    }

    private static List<TextSplitPart> ExtractTextParts(dynamic textRange, TextSplitMode mode)
    {
        if (mode == TextSplitMode.Character)
        {
            return ExtractCharacterParts(textRange);
        }

        // Any mode other than Line uses paragraphs.
        List<TextSplitPart> parts = mode switch
        {
            TextSplitMode.Line => TryExtractLineParts(textRange),
            _ => TryExtractParagraphParts(textRange)
        };
        // Zero or one part means nothing was divided, so the raw text is split instead.
        if (parts.Count > 1)
        {
            return parts;
        }

        string text = Convert.ToString(textRange.Text) ?? string.Empty;
        return SplitTextPartsByBreaks(text);
    }

    private static List<TextSplitPart> TryExtractLineParts(dynamic textRangeObject)
    {
        var parts = new List<TextSplitPart>();
        try
        {
            dynamic lines = textRangeObject.Lines();
            int lineCount = Convert.ToInt32(lines.Count);
            // Line indexes are 1-based, and each Lines(line, 1) call takes one line.
            for (int line = 1; line <= lineCount; line++)
            {
                dynamic lineRange = textRangeObject.Lines(line, 1);
                AddTextRangePart(parts, lineRange);
            }
        }
        catch
        {
            // A failure partway drops any lines already collected, so the caller falls back to
            // splitting the raw text.
            parts.Clear();
        }

        return parts;
    }
}
