/*
 * Walks each design of a presentation and passes its slide master, then the notes master and the
 * handout master, to UpdateOwnerThemeFonts with the shared request and result. Each COM reference
 * obtained is passed to ReleaseComReference in a finally block.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void UpdatePresentationThemeFonts(dynamic presentation, PresentationFontReplaceRequest request, PresentationFontReplaceResult result)
    {
        dynamic designs = null;
        try
        {
            designs = presentation.Designs;
            int count = Convert.ToInt32(designs.Count);
            // Designs are indexed from 1, as PowerPoint COM collections are, so with Count 3 the
            // loop visits 1, 2 and 3.
            for (int designIndex = 1; designIndex <= count; designIndex++)
            {
                dynamic design = null;
                dynamic master = null;
                try
                {
                    design = designs[designIndex];
                    master = design.SlideMaster;
                    UpdateOwnerThemeFonts(master, request, result);
                }
                catch
                {
                    // A failing design is counted once, and the loop moves on to the remaining
                    // designs.
                    result.FailedObjects++;
                }
                finally
                {
                    // Either reference may still be null if its fetch threw.
                    ReleaseComReference(master);
                    ReleaseComReference(design);
                }
            }

            // The lambda delays the property read, so an error while fetching the master is caught
            // inside UpdateOptionalOwnerThemeFonts.
            UpdateOptionalOwnerThemeFonts(() => presentation.NotesMaster, request, result);
            UpdateOptionalOwnerThemeFonts(() => presentation.HandoutMaster, request, result);
        }
        finally
        {
            ReleaseComReference(designs);
        }
    }

    private void UpdateOptionalOwnerThemeFonts(Func<dynamic> ownerFactory, PresentationFontReplaceRequest request, PresentationFontReplaceResult result)
    {
        dynamic owner = null;
        try
        {
            // Any error here, including one from the property read, is swallowed and not added to
            // FailedObjects.
            owner = ownerFactory();
            UpdateOwnerThemeFonts(owner, request, result);
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(owner);
        }
    }
}
