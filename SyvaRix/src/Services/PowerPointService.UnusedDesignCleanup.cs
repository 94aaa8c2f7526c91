/*
 * Removes slide designs that no slide uses, and builds an old-to-new RGB map for a theme change,
 * counting outcomes in a ThemeApplyResult. Cleanup first collects the design index of every
 * readable slide plus the primary index, then deletes all other designs from the highest index
 * down.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void DeleteUnusedDesigns(dynamic designs, dynamic slides, int primaryDesignIndex, ThemeApplyResult result)
    {
        var preserved = new HashSet<int> { primaryDesignIndex };
        var slideCount = Convert.ToInt32(slides.Count);

        // A slide whose design cannot be read counts as skipped and adds nothing to the preserved
        // set.
        for (var i = 1; i <= slideCount; i++)
        {
            dynamic? slide = null;
            dynamic? design = null;
            try
            {
                slide = slides.Item(i);
                design = slide.Design;
                preserved.Add(Convert.ToInt32(design.Index));
            }
            catch
            {
                result.SkippedObjects++;
            }
            finally
            {
                ReleaseComReference(design);
                ReleaseComReference(slide);
            }
        }

        var designCount = Convert.ToInt32(designs.Count);
        // Walking downward keeps the lower indexes recorded in preserved pointing at the same
        // designs while higher ones are removed.
        for (var index = designCount; index >= 1; index--)
        {
            if (preserved.Contains(index))
            {
                continue;
            }

            dynamic? design = null;
            try
            {
                design = designs.Item(index);
                // Clearing Preserved is tried first; if that fails, Delete still runs, and only a
                // failure of Delete counts as skipped.
                try
                {
                    design.Preserved = msoFalse;
                }
                catch
                {
                }

                design.Delete();
                result.DeletedMasters++;
            }
            catch
            {
                result.SkippedObjects++;
            }
            finally
            {
                ReleaseComReference(design);
            }
        }
    }

    /// <summary>
    /// Pairs old and new RGB through the keys the two dictionaries share. If two keys share an old
    /// color but want different new colors, that old color is dropped and counted once: old red to
    /// blue, then old red to green, leaves no red entry and ConflictingMappings at 1, and a third
    /// red is skipped silently.
    /// </summary>
    private static Dictionary<int, int> BuildExactRgbReplacementMap(
        IReadOnlyDictionary<int, int> appliedColors,
        IReadOnlyDictionary<int, int> oldColors,
        ThemeApplyResult result)
    {
        var replacements = new Dictionary<int, int>();
        var conflicts = new HashSet<int>();

        foreach (var pair in appliedColors)
        {
            if (!oldColors.TryGetValue(pair.Key, out var oldColor))
            {
                continue;
            }

            // Unchanged colors need no replacement, and a color already in conflict stays out.
            if (oldColor == pair.Value || conflicts.Contains(oldColor)) continue;

            if (replacements.TryGetValue(oldColor, out var existingColor) && existingColor != pair.Value)
            {
                replacements.Remove(oldColor);
                conflicts.Add(oldColor);
                result.ConflictingMappings++;
                continue;
            }

            replacements[oldColor] = pair.Value;
        }

        return replacements;
    }
}
