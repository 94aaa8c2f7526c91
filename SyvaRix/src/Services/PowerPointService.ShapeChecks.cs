/*
 * Shape checks and colour readers: whether a shape has text, whether it is locked, whether the
 * fill eyedropper applies, finding OCR text shapes by tag, exact colour replacement across table
 * cells, and reading the selected object's colour. Most of them map a failed COM read to a neutral
 * answer (false, an empty list, 0 or null) instead of throwing.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool TryHasText(object shapeObject)
    {
        dynamic shape = shapeObject;
        try
        {
            // Both flags must be nonzero; the short-circuit avoids reading TextFrame when there is
            // no frame.
            return Convert.ToInt32(shape.HasTextFrame) != 0 && Convert.ToInt32(shape.TextFrame.HasText) != 0;
        }
        catch
        {
            return false;
        }
    }

    // Locked counts only when the host reports it; a host without the property leaves the shape editable.
    private static bool IsConfirmedLocked(object shapeObject)
    {
        dynamic shape = shapeObject;
        try
        {
            return Convert.ToInt32(shape.Locked) != 0;
        }
        catch
        {
            return false;
        }
    }

    // The fill eyedropper needs a shape with a fill: a line has none, a group has one if a member has.
    private static bool IsEyedropperTarget(dynamic shape)
    {
        try
        {
            if (IsGroupShape(shape))
            {
                dynamic items = shape.GroupItems;
                // Count is read again on each pass, and the first member that qualifies returns
                // true.
                for (var index = 1; index <= Convert.ToInt32(items.Count); index++)
                {
                    if (IsEyedropperTarget(items.Item(index))) return true;
                }
                return false;
            }

            if (Convert.ToInt32(shape.Type) == msoLine) return false;
            // Reading Fill.Visible only checks that the shape exposes a fill; a throw here returns
            // false.
            _ = shape.Fill.Visible;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static List<dynamic> FindOcrTextShapes(dynamic slide, string sourceKey)
    {
        var found = new List<dynamic>();
        // A null or empty key returns an empty list without scanning the slide.
        if (string.IsNullOrEmpty(sourceKey)) return found;
        try
        {
            dynamic shapes = slide.Shapes;
            for (var index = 1; index <= Convert.ToInt32(shapes.Count); index++)
            {
                dynamic shape = shapes.Item(index);
                try
                {
                    // The OCR source tag must equal the key exactly, ordinal and case-sensitive; a
                    // shape whose tag cannot be read is skipped.
                    if (string.Equals(Convert.ToString(shape.Tags.Item(OcrSourceTag)), sourceKey, StringComparison.Ordinal))
                        found.Add(shape);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return found;
    }

    private static int ReplaceExactRgbInTable(dynamic shape, IReadOnlyDictionary<int, int> replacements, ThemeApplyResult result)
    {
        try
        {
            // A non-table, or a HasTable flag that cannot be read, gives 0 changes.
            if (Convert.ToInt32(shape.HasTable) == 0) return 0;
        }
        catch
        {
            return 0;
        }

        var changed = 0;
        dynamic table = shape.Table;
        int rows = Convert.ToInt32(table.Rows.Count);
        int columns = Convert.ToInt32(table.Columns.Count);
        for (int r = 1; r <= rows; r++)
        {
            for (int c = 1; c <= columns; c++)
            {
                try
                {
                    // Each cell with any change counts once; a cell that throws adds a skip
                    // instead.
                    if (ReplaceExactRgbInShape(table.Cell(r, c).Shape, replacements)) changed++;
                }
                catch
                {
                    result.SkippedObjects++;
                }
            }
        }
        return changed;
    }

    public int? ReadSelectedObjectColor()
    {
        try
        {
            if (!Connect(false)) return null;
            dynamic selection = Application.ActiveWindow.Selection;
            // For a text selection, the font colour of the selected text is returned.
            if (Convert.ToInt32(selection.Type) == ppSelectionText)
                return Convert.ToInt32(selection.TextRange.Font.Color.RGB);

            var shapes = GetSelectedShapes();
            if (shapes.Count == 0) return null;
            // Only the first selected shape is examined.
            dynamic shape = shapes[0];
            // A visible fill wins unless the shape is a line; next comes a visible line colour,
            // else null. For example, a shape with a hidden fill and a visible line returns the
            // line colour.
            if (Convert.ToInt32(shape.Type) != msoLine && Convert.ToInt32(shape.Fill.Visible) != 0)
                return Convert.ToInt32(shape.Fill.ForeColor.RGB);
            if (Convert.ToInt32(shape.Line.Visible) != 0)
                return Convert.ToInt32(shape.Line.ForeColor.RGB);
        }
        catch
        {
        }
        return null;
    }
}
