/*
 * Collects font usage from the active PowerPoint presentation through COM and returns it as a list
 * of FontUsageInfo. It walks each slide's shapes and notes, then each design's slide master and
 * its custom layouts, then the notes and handout masters, feeding everything into one
 * FontUsageCollector. Every COM object it obtains is released in finally blocks, inner objects
 * before the objects that own them. Any exception ends the walk silently, and the fonts gathered
 * up to that point are returned.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public List<FontUsageInfo> ScanFontUsage()
    {
        var collector = new FontUsageCollector();

        dynamic? presentation = null;
        dynamic? slides = null;
        dynamic? designs = null;
        try
        {
            if (!Connect(false))
            {
                // PowerPoint 未打开时返回空结果，不弹出启动提示。
                return collector.ToList();
            }

            presentation = Application.ActivePresentation;
            slides = presentation.Slides;

            // COM collections are indexed from 1, so the loop runs from 1 through Count inclusive.
            for (var index = 1; index <= slides.Count; index++)
            {
                dynamic? slide = null;
                dynamic? shapes = null;
                try
                {
                    slide = slides.Item(index);
                    shapes = slide.Shapes;
                    ScanShapesForFonts(shapes, collector);
                    ScanSlideNotesForFonts(slide, collector);
                }
                finally
                {
                    ReleaseComReference(shapes);
                    ReleaseComReference(slide);
                }
            }

            designs = presentation.Designs;
            // Count comes back as a dynamic COM value, so it is converted once to an int for the
            // loop bound.
            var designCount = Convert.ToInt32(designs.Count);
            for (var designIndex = 1; designIndex <= designCount; designIndex++)
            {
                dynamic? design = null;
                dynamic? slideMaster = null;
                dynamic? shapes = null;
                dynamic? customLayouts = null;
                try
                {
                    design = designs.Item(designIndex);
                    slideMaster = design.SlideMaster;

                    shapes = slideMaster.Shapes;
                    ScanShapesForFonts(shapes, collector);

                    customLayouts = slideMaster.CustomLayouts;
                    var layoutCount = Convert.ToInt32(customLayouts.Count);
                    for (var layoutIndex = 1; layoutIndex <= layoutCount; layoutIndex++)
                    {
                        dynamic? layout = null;
                        dynamic? layoutShapes = null;
                        try
                        {
                            layout = customLayouts.Item(layoutIndex);
                            layoutShapes = layout.Shapes;
                            ScanShapesForFonts(layoutShapes, collector);
                        }
                        finally
                        {
                            ReleaseComReference(layoutShapes);
                            ReleaseComReference(layout);
                        }
                    }
                }
                finally
                {
                    // Released in the reverse order of acquisition, so each child reference is
                    // dropped before its parent.
                    ReleaseComReference(customLayouts);
                    ReleaseComReference(shapes);
                    ReleaseComReference(slideMaster);
                    ReleaseComReference(design);
                }
            }

            // The master is passed as a delegate, so the property is read inside the helper rather
            // than here.
            ScanAuxiliaryMasterForFonts(() => presentation.NotesMaster, collector);
            ScanAuxiliaryMasterForFonts(() => presentation.HandoutMaster, collector);
        }
        catch
        {
        }
        finally
        {
            // This also runs on the early return above, when these references are still null.
            ReleaseComReference(designs);
            ReleaseComReference(slides);
            ReleaseComReference(presentation);
        }

        // After a swallowed exception, this returns only the fonts collected before the failure.
        return collector.ToList();
    }

}
