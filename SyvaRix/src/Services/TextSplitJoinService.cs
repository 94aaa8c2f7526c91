/*
 * Enumerations for splitting and spacing text: whether editing is in progress, the unit a split
 * uses, and which spacing is changed.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace SyvaRix.Services
{
    public enum TextEditingState
    {
        Unknown,
        Editing,
        NotEditing
    }

    public enum TextSplitMode
    {
        Line,
        Paragraph,
        Character
    }

    public enum TextSpacingMode
    {
        Character,
        Line,
        ParagraphAfter
    }
}
