/*
 * Gathers font usage from a slide's notes page and from auxiliary masters by reaching their shape
 * collections over COM and passing them to ScanShapesForFonts. Any exception skips that source,
 * and the shapes reference is released before its parent page or master.
 */
using System;
using System.Runtime.InteropServices;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ScanSlideNotesForFonts(dynamic slide, FontUsageCollector fonts)
    {
        dynamic? notesPage = null;
        dynamic? notesShapes = null;
        try
        {
            notesPage = slide.NotesPage;
            notesShapes = notesPage.Shapes;
            ScanShapesForFonts(notesShapes, fonts);
        }
        catch
        {
            // No notes page or not accessible.
        }
        finally
        {
            ReleaseComReference(notesShapes);
            ReleaseComReference(notesPage);
        }
    }

    private void ScanAuxiliaryMasterForFonts(Func<object?> masterFactory, FontUsageCollector fonts)
    {
        dynamic? master = null;
        dynamic? shapes = null;
        try
        {
            // The factory is called inside the try, so a failure to obtain the master is also
            // skipped.
            master = masterFactory();
            shapes = master.Shapes;
            ScanShapesForFonts(shapes, fonts);
        }
        catch
        {
            // Optional auxiliary masters are best effort.
        }
        finally
        {
            ReleaseComReference(shapes);
            ReleaseComReference(master);
        }
    }
}
