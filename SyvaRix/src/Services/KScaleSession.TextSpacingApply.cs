/*
 * Builds an order-independent key for a set of shapes and routes a spacing value to the handler
 * for the chosen mode, with character spacing trying one helper before falling back to another.
 */
namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    private static string BuildSelectionKey(IReadOnlyList<dynamic?> shapes)
    {
        // An empty selection yields an empty key.
        if (shapes.Count == 0)
        {
            return string.Empty;
        }

        var items = new List<string>(shapes.Count);
        foreach (var shape in shapes)
        {
            try
            {
                items.Add((string)shape!.Name);
            }
            catch
            {
                // If reading Name as a string throws, the shape's hash code stands in for it.
                items.Add(shape!.GetHashCode().ToString());
            }
        }

        // Ordinal sorting makes the key ignore selection order: shapes named B then A give "A|B".
        items.Sort(StringComparer.Ordinal);
        return string.Join("|", items);
    }

    private static bool ApplyTextSpacing(dynamic shape, TextSpacingMode mode, double value)
    {
        var ok = false;
        // A mode with no case here leaves ok false.
        switch (mode)
        {
            case TextSpacingMode.Character:
                ok = ApplyCharacterSpacing(shape, value);
                break;
            case TextSpacingMode.Line:
                ok = ApplyLineSpacing(shape, value);
                break;
            case TextSpacingMode.ParagraphAfter:
                ok = ApplyParagraphAfterSpacing(shape, value);
                break;
        }

        return ok;
    }

    private static bool ApplyCharacterSpacing(dynamic shape, double value)
    {
        if (ApplyCharacterSpacingToTextFrame2(shape, value))
        {
            return true;
        }

        // Reached only when the first helper returns false.
        return ApplyCharacterSpacingToTextFrame(shape, value);
    }
}
