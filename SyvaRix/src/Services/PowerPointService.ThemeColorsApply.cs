/*
 * Rewrites theme colour slots in a presentation's slide masters, then can unify and tidy the
 * presentation. A reference design is chosen first, and either its slots alone or, when unifying,
 * every design's slots are changed. After that, slides on other designs can be moved to the
 * reference, unused designs deleted, and shape colours that exactly match the old reference RGB
 * values replaced. Counts go into a ThemeApplyResult, failures are counted as skipped instead of
 * thrown, and the COM objects it obtains are released in finally blocks.
 */
using SyvaRix.Models;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public ThemeApplyResult ApplyThemeColors(Dictionary<int, int> themeColorMap, bool replaceSameRgb, bool unifyPresentation, bool deleteUnusedMasters)
        {
            ThemeApplyResult result = new();
            // Returns an empty result when there is no connection or nothing to do: no slot
            // changes, no unifying and no deletion.
            if (!Connect(false) || (themeColorMap.Count == 0 && !unifyPresentation && !deleteUnusedMasters))
            {
                return result;
            }

            // The old colours are only needed when slots change, and the loop below refreshes them
            // per slot from the reference design.
            Dictionary<int, int> originalMap = themeColorMap.Count > 0 ? GetThemeColors() : new Dictionary<int, int>();
            Dictionary<int, int> targetMap = new();

            dynamic? presentation = null;
            dynamic? designs = null;
            dynamic? slides = null;
            dynamic? referenceDesign = null;

            try
            {
                presentation = Application.ActivePresentation;
                designs = presentation.Designs;
                slides = presentation.Slides;
                // preferActiveSlide is turned off when unifying; when not unifying, the loop below
                // edits only this reference design.
                referenceDesign = GetThemeReferenceDesign(presentation, slides, preferActiveSlide: !unifyPresentation);
                if (referenceDesign == null)
                {
                    return result;
                }

                var referenceIndex = Convert.ToInt32(referenceDesign.Index);
                var designCount = Convert.ToInt32(designs.Count);
                // Designs are 1-based and are matched to the reference by their Index.
                for (int index = 1; index <= designCount; index++)
                {
                    if (!unifyPresentation && index != referenceIndex)
                    {
                        continue;
                    }

                    dynamic? design = null;
                    dynamic? master = null;
                    dynamic? theme = null;
                    dynamic? colorScheme = null;
                    bool masterChanged = false;
                    try
                    {
                        design = designs.Item(index);
                        master = design.SlideMaster;
                        theme = master.Theme;
                        colorScheme = theme.ThemeColorScheme;
                        foreach (KeyValuePair<int, int> pair in themeColorMap)
                        {
                            int slot = pair.Key;
                            // Valid slot keys are 1 to 12, the same range GetThemeColors reads;
                            // any other key is counted as skipped.
                            if (slot is < 1 or > 12)
                            {
                                result.SkippedObjects++;
                                continue;
                            }

                            dynamic? themeColor = null;
                            try
                            {
                                themeColor = colorScheme.Colors(pair.Key);
                                var rgb = Convert.ToInt32(themeColor.RGB);
                                if (index == referenceIndex)
                                {
                                    // Records the reference design's actual colour before the
                                    // write, so the replacement map compares shapes against what
                                    // was there.
                                    originalMap[pair.Key] = rgb;
                                }

                                // An unchanged slot is neither written nor counted, so a map equal
                                // to the current scheme updates nothing.
                                if (rgb == pair.Value)
                                {
                                    continue;
                                }

                                themeColor.RGB = pair.Value;
                                // UpdatedSlots counts per design: three changed slots on each of
                                // two designs give 6, while UpdatedMasters gives 2.
                                result.UpdatedSlots++;
                                masterChanged = true;
                                if (index == referenceIndex)
                                {
                                    // Only changes to the reference design feed the replacement
                                    // map, since shapes are matched against that design's old
                                    // colours.
                                    targetMap[pair.Key] = pair.Value;
                                }
                            }
                            catch
                            {
                                result.SkippedObjects++;
                            }
                            finally
                            {
                                ReleaseComReference(themeColor);
                            }
                        }
                    }
                    catch
                    {
                        // An unreadable design counts once as skipped, and the loop moves on to
                        // the next design.
                        result.SkippedObjects++;
                    }
                    finally
                    {
                        if (masterChanged)
                        {
                            result.UpdatedMasters++;
                        }

                        ReleaseComReference(colorScheme);
                        ReleaseComReference(theme);
                        ReleaseComReference(master);
                        ReleaseComReference(design);
                    }
                }

                if (unifyPresentation)
                {
                    var slideCount = Convert.ToInt32(slides.Count);
                    for (int index = 1; index <= slideCount; index++)
                    {
                        dynamic? slide = null;
                        dynamic? slideDesign = null;
                        try
                        {
                            slide = slides.Item(index);
                            slideDesign = slide.Design;
                            // Slides already on the reference design are left alone and not
                            // counted.
                            if (Convert.ToInt32(slideDesign.Index) == referenceIndex)
                            {
                                continue;
                            }

                            slide.Design = referenceDesign;
                            result.ReassignedSlides++;
                        }
                        catch
                        {
                            result.SkippedObjects++;
                        }
                        finally
                        {
                            ReleaseComReference(slideDesign);
                            ReleaseComReference(slide);
                        }
                    }
                }

                if (deleteUnusedMasters)
                {
                    // This runs after reassignment, so by then no slide points at the designs the
                    // moved slides used to have.
                    DeleteUnusedDesigns(designs, slides, referenceIndex, result);
                }

                // Exact-RGB replacement runs only when requested and when at least one reference
                // slot actually changed colour.
                if (replaceSameRgb && targetMap.Count > 0)
                {
                    Dictionary<int, int> replacementMap = BuildExactRgbReplacementMap(targetMap, originalMap, result);
                    if (replacementMap.Count > 0)
                    {
                        // This loop has no catch, so a failure on one slide ends the whole
                        // replacement pass and is counted once by the outer catch.
                        for (int index = 1; index <= slides.Count; index++)
                        {
                            dynamic? slide = null;
                            dynamic? shapes = null;
                            try
                            {
                                slide = slides.Item(index);
                                shapes = slide.Shapes;
                                result.ReplacedObjects += ReplaceExactRgbInShapes(shapes, replacementMap, result);
                            }
                            finally
                            {
                                ReleaseComReference(shapes);
                                ReleaseComReference(slide);
                            }
                        }
                    }
                }
            }
            catch
            {
                result.SkippedObjects++;
            }
            finally
            {
                // Runs on every exit, including the early return when no reference design is
                // found.
                ReleaseComReference(referenceDesign);
                ReleaseComReference(designs);
                ReleaseComReference(slides);
                ReleaseComReference(presentation);
            }

            return result;
        }
    }
}
