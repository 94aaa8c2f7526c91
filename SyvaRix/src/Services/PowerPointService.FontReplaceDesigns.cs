/*
 * Walks each design of a presentation through COM and replaces fonts on the design's slide master
 * shapes and then on each of that master's custom layouts. Both passes are tagged as master scope.
 * Each shape set gets its own font-role context, built from its shapes and the slide size. Errors
 * per design or per layout are counted in the result instead of thrown, and COM objects obtained
 * here are released in finally blocks.
 */
using System.Text.Json;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ProcessPresentationDesigns(dynamic presentation, PresentationFontReplaceRequest request, ISet<string> protectedFonts, double slideWidth, double slideHeight, PresentationFontReplaceResult result)
    {
        dynamic? designs = null;
        try
        {
            designs = presentation.Designs;
            int designCount = Convert.ToInt32(designs.Count);
            // COM collections are 1-based, so the index runs from 1 to Count inclusive; with 3
            // designs, d takes 1, 2 and 3.
            for (int d = 1; d <= designCount; d++)
            {
                dynamic? design = null;
                dynamic? designMaster = null;
                dynamic? layouts = null;
                dynamic? masterShapes = null;
                dynamic? designContext = null;
                try
                {
                    design = designs.Item(d);
                    designMaster = design.SlideMaster;
                    masterShapes = designMaster.Shapes;
                    // This context comes from the master's own shapes and serves only the master
                    // pass; each layout builds its own at its turn.
                    designContext = BuildFontRoleContext(masterShapes, slideWidth, slideHeight);
                    ProcessFontShapes(masterShapes, FontObjectScope.Master, null, designContext, request, protectedFonts, result);

                    layouts = designMaster.CustomLayouts;
                    int layoutCount = Convert.ToInt32(layouts.Count);
                    for (int l = 1; l <= layoutCount; l++)
                    {
                        dynamic? layout = null;
                        dynamic? layoutShapes = null;
                        try
                        {
                            layout = layouts.Item(l);
                            layoutShapes = layout.Shapes;
                            dynamic layoutContext = BuildFontRoleContext(layoutShapes, slideWidth, slideHeight);
                            ProcessFontShapes(layoutShapes, FontObjectScope.Master, null, layoutContext, request, protectedFonts, result);
                        }
                        catch
                        {
                            // A failing layout adds one failure and the loop moves on to the next
                            // layout.
                            result.FailedObjects++;
                        }
                        finally
                        {
                            ReleaseComReference(layoutShapes);
                            ReleaseComReference(layout);
                        }
                    }
                }
                catch
                {
                    // A throw in the master pass skips all of that design's layouts and counts as
                    // a single failure.
                    result.FailedObjects++;
                }
                finally
                {
                    // References are released in reverse order of acquisition, children before the
                    // objects that produced them.
                    ReleaseComReference(layouts);
                    ReleaseComReference(masterShapes);
                    ReleaseComReference(designMaster);
                    ReleaseComReference(design);
                }
            }
        }
        finally
        {
            // There is no catch here, so a failure reading Designs or its Count reaches the
            // caller.
            ReleaseComReference(designs);
        }
    }
}
