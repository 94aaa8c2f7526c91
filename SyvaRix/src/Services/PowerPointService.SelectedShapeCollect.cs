/*
 * Gathers shapes from a dynamically typed selection into a shared result list and key set, passing
 * each candidate to AddShapeIfValid and swallowing every exception.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void TryAddShapeRange(dynamic range, List<object> result, HashSet<string> keys)
    {
        try
        {
            int count = Convert.ToInt32(range.Count);
            for (var i = 1; i <= count; i++)
            {
                try
                {
                    // Positions start at 1; if Item(i) throws, continue is skipped and the indexer
                    // range[i] is tried for the same position instead.
                    AddShapeIfValid(range.Item(i), result, keys);
                    continue;
                }
                catch
                {
                }

                try
                {
                    AddShapeIfValid(range[i], result, keys);
                }
                catch
                {
                }
            }

            // The enumeration fallback below runs only when reading Count throws.
            return;
        }
        catch
        {
        }

        try
        {
            foreach (dynamic item in (System.Collections.IEnumerable)range)
            {
                AddShapeIfValid(item, result, keys);
            }
        }
        catch
        {
        }
    }

    private static void TryAddShapeFromTextSelection(dynamic selection, List<object> result, HashSet<string> keys)
    {
        try
        {
            var textRange = selection.TextRange;
            try
            {
                // Grandparent and parent of the text range are each tried in separate try blocks,
                // so one failing does not block the other.
                AddShapeIfValid(textRange.Parent.Parent, result, keys);
            }
            catch
            {
            }
            try
            {
                AddShapeIfValid(textRange.Parent, result, keys);
            }
            catch
            {
            }
        }
        catch
        {
        }
    }
}
