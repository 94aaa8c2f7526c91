/*
 * Looks up the font scheme of the theme behind what the user is working on in PowerPoint, trying
 * five late-bound COM routes in turn: the slide shown in the active window, the first selected
 * slide, the presentation's slide master, its first design, and the presentation's own theme. Each
 * route runs in its own try block whose exceptions are swallowed, so a failure falls through to
 * the next route. Its finally passes every intermediate object to ReleaseComReference in reverse
 * order of acquisition. The first route that succeeds wins, and null comes back when all fail.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// The returned font scheme is never passed to ReleaseComReference here, so it stays with the
    /// caller.
    /// </summary>
    private object GetActiveThemeFontScheme()
    {
        dynamic presentation = null;
        dynamic window = null;
        dynamic view = null;
        dynamic selection = null;
        dynamic slideRange = null;
        dynamic slide = null;
        dynamic design = null;
        dynamic master = null;
        dynamic theme = null;
        try
        {
            presentation = Application.ActivePresentation;
            window = Application.ActiveWindow;
            view = window.View;
            slide = view.Slide;
            design = slide.Design;
            master = design.SlideMaster;
            theme = master.Theme;
            // The return value is read before the finally block runs, so the theme is released
            // only after its font scheme has been fetched.
            return theme.ThemeFontScheme;
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(theme);
            ReleaseComReference(master);
            ReleaseComReference(design);
            ReleaseComReference(slide);
            ReleaseComReference(view);
            ReleaseComReference(window);
            ReleaseComReference(presentation);
        }

        // Resetting the variables before each further route keeps this route's finally from
        // releasing objects that the previous route already handed to ReleaseComReference if this
        // route fails partway.
        presentation = null;
        window = null;
        selection = null;
        slideRange = null;
        slide = null;
        design = null;
        master = null;
        theme = null;
        try
        {
            presentation = Application.ActivePresentation;
            window = Application.ActiveWindow;
            selection = window.Selection;
            slideRange = selection.SlideRange;
            // SlideRange items are numbered from 1, so this takes the first selected slide.
            slide = slideRange.Item(1);
            design = slide.Design;
            master = design.SlideMaster;
            theme = master.Theme;
            return theme.ThemeFontScheme;
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(theme);
            ReleaseComReference(master);
            ReleaseComReference(design);
            ReleaseComReference(slide);
            ReleaseComReference(slideRange);
            ReleaseComReference(selection);
            ReleaseComReference(window);
            ReleaseComReference(presentation);
        }

        presentation = null;
        master = null;
        theme = null;
        try
        {
            presentation = Application.ActivePresentation;
            master = presentation.SlideMaster;
            theme = master.Theme;
            return theme.ThemeFontScheme;
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(theme);
            ReleaseComReference(master);
            ReleaseComReference(presentation);
        }

        presentation = null;
        design = null;
        master = null;
        theme = null;
        dynamic designs = null;
        try
        {
            presentation = Application.ActivePresentation;
            designs = presentation.Designs;
            // Designs is numbered from 1 as well, so this falls back to the presentation's first
            // design.
            design = designs.Item(1);
            master = design.SlideMaster;
            theme = master.Theme;
            return theme.ThemeFontScheme;
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(theme);
            ReleaseComReference(master);
            ReleaseComReference(design);
            ReleaseComReference(designs);
            ReleaseComReference(presentation);
        }

        presentation = null;
        theme = null;
        try
        {
            presentation = Application.ActivePresentation;
            theme = presentation.Theme;
            return theme.ThemeFontScheme;
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(theme);
            ReleaseComReference(presentation);
        }

        // Reached only when every one of the five routes threw.
        return null;
    }
}
