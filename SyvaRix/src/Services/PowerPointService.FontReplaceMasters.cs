/*
 * Extends font replacement to the notes and handout masters, and walks any shape collection item
 * by item. Each master is fetched lazily through a delegate, so a presentation without one loses
 * only that master. Notes text is forced to the body role. Handout shapes get their role shape by
 * shape from a context built over the master's shapes and the slide size.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using System.Xml.Serialization;
using System.Drawing.Imaging;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ProcessPresentationNotesAndHandoutMasters(
        dynamic presentation,
        PresentationFontReplaceRequest request,
        ISet<string> protectedFonts,
        double slideWidth,
        double slideHeight,
        PresentationFontReplaceResult result)
    {
        ProcessAuxiliaryMaster(
            () => presentation.NotesMaster,
            FontObjectScope.Notes,
            request,
            protectedFonts,
            slideWidth,
            slideHeight,
            result);
        ProcessAuxiliaryMaster(
            () => presentation.HandoutMaster,
            FontObjectScope.Master,
            request,
            protectedFonts,
            slideWidth,
            slideHeight,
            result);
    }

    private void ProcessAuxiliaryMaster(
        Func<object> masterFactory,
        FontObjectScope scope,
        PresentationFontReplaceRequest request,
        ISet<string> protectedFonts,
        double slideWidth,
        double slideHeight,
        PresentationFontReplaceResult result)
    {
        dynamic? master = null;
        dynamic? shapes = null;
        try
        {
            // Calling the factory inside the try turns a missing master into a silent skip.
            master = masterFactory();
            shapes = master.Shapes;
            ProcessFontShapes(
                shapes,
                scope,
                scope == FontObjectScope.Notes ? PresentationTextRole.Body : (PresentationTextRole?)null,
                BuildFontRoleContext(shapes, slideWidth, slideHeight),
                request,
                protectedFonts,
                result);
        }
        catch
        {
            // Some themes deliberately omit auxiliary masters. Slide fonts remain the core guarantee.
        }
        finally
        {
            // The shapes collection is released before the master it came from.
            ReleaseComReference(shapes);
            ReleaseComReference(master);
        }
    }

    private void ProcessFontShapes(
        object? shapes,
        FontObjectScope scope,
        PresentationTextRole? forcedRole,
        FontRoleContext context,
        PresentationFontReplaceRequest request,
        ISet<string> protectedFonts,
        PresentationFontReplaceResult result)
    {
        // A collection whose Count cannot be read adds a single failure and is not walked.
        int count;
        try
        {
            dynamic dynamicShapes = shapes!;
            count = Convert.ToInt32(dynamicShapes.Count);
        }
        catch
        {
            result.FailedObjects++;
            return;
        }

        for (var index = 1; index <= count; index++)
        {
            // Items are 1-based. A shape that throws adds one failure and the loop moves on, and
            // every item read is released whether or not it was processed. Group shapes return
            // here through ProcessFontShape with their GroupItems.
            object? shape = null;
            try
            {
                dynamic dynamicShapes = shapes!;
                shape = dynamicShapes.Item(index);
                ProcessFontShape(shape, scope, forcedRole, context, request, protectedFonts, result);
            }
            catch
            {
                result.FailedObjects++;
            }
            finally
            {
                ReleaseComReference(shape);
            }
        }
    }
}
