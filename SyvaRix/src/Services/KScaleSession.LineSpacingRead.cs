/*
 * Reads line spacing in points, trying the TextFrame path first and then TextFrame2. If neither
 * gives a positive value it falls back to 1.2 times the font size, at least 1, so a 10pt font
 * gives 12pt.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    private sealed partial class ShapeSnapshot
    {
        private static double ReadLineSpacing(dynamic shape, double fontSize)
        {
            if (TryReadLineSpacing(() => shape.TextFrame.TextRange.ParagraphFormat.SpaceWithin, () => shape.TextFrame.TextRange.ParagraphFormat.LineRuleWithin, fontSize, out double textFrameLineSpacing))
            {
                return textFrameLineSpacing;
            }

            if (TryReadLineSpacing(() => shape.TextFrame2.TextRange.ParagraphFormat.SpaceWithin, () => shape.TextFrame2.TextRange.ParagraphFormat.LineRuleWithin, fontSize, out double textFrame2LineSpacing))
            {
                return textFrame2LineSpacing;
            }

            return Math.Max(1d, fontSize * 1.2);
        }
    }
}
