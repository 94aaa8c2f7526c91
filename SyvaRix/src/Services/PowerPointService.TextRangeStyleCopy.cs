/*
 * Copies font and paragraph formatting from one text range to another, one property at a time:
 * size, font names for each script, bold, italic, underline, colour, alignment and spacing.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void CopyTextRangeStyle(dynamic sourceRange, dynamic targetRange)
    {
        // Each assignment has its own empty catch, so a value that cannot be read or is rejected
        // skips only that property.
        try { targetRange.Font.Size = sourceRange.Font.Size; } catch { }
        try { targetRange.Font.Name = sourceRange.Font.Name; } catch { }
        try { targetRange.Font.NameFarEast = sourceRange.Font.NameFarEast; } catch { }
        try { targetRange.Font.NameAscii = sourceRange.Font.NameAscii; } catch { }
        try { targetRange.Font.Bold = sourceRange.Font.Bold; } catch { }
        try { targetRange.Font.Italic = sourceRange.Font.Italic; } catch { }
        try { targetRange.Font.Underline = sourceRange.Font.Underline; } catch { }
        try { targetRange.Font.Color.RGB = sourceRange.Font.Color.RGB; } catch { }
        try { targetRange.ParagraphFormat.Alignment = sourceRange.ParagraphFormat.Alignment; } catch { }
        try { targetRange.ParagraphFormat.SpaceBefore = sourceRange.ParagraphFormat.SpaceBefore; } catch { }
        try { targetRange.ParagraphFormat.SpaceAfter = sourceRange.ParagraphFormat.SpaceAfter; } catch { }
        // LineRuleWithin is copied before SpaceWithin, because the rule decides whether
        // SpaceWithin is read as lines or as points.
        try { targetRange.ParagraphFormat.LineRuleWithin = sourceRange.ParagraphFormat.LineRuleWithin; } catch { }
        try { targetRange.ParagraphFormat.SpaceWithin = sourceRange.ParagraphFormat.SpaceWithin; } catch { }
    }
}
