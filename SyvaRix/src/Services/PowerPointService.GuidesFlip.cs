/*
 * Runs small commands against the running PowerPoint: toggling guide display, flipping the
 * selected shapes horizontally or vertically, and switching the active window into or out of
 * master view. Each command first calls Connect(false). Failure is reported as false or as a
 * default GuideToggleResult instead of as an exception.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public GuideToggleResult ToggleGuides()
    {
        if (!Connect(false))
        {
            return new GuideToggleResult();
        }

        try
        {
            dynamic app = Application;
            // Guides are switched on unless DisplayGuides currently reads as msoTrue, so any other
            // value turns them on.
            var guides = Convert.ToInt32(Application.DisplayGuides) != msoTrue;
            app.DisplayGuides = guides ? msoTrue : msoFalse;
            return new GuideToggleResult
            {
                Success = true,
                Enabled = guides
            };
        }
        catch
        {
            return new GuideToggleResult();
        }
    }

    public bool FlipSelectionHorizontal()
    {
        return FlipSelection(msoFlipHorizontal);
    }

    public bool FlipSelectionVertical()
    {
        return FlipSelection(msoFlipVertical);
    }

    private bool FlipSelection(int flipCommand)
    {
        try
        {
            // Flipping is refused while text is being edited and for any selection that is not a
            // shape selection.
            if (!Connect(false) || IsTextEditing())
            {
                return false;
            }

            dynamic selection = Application.ActiveWindow.Selection;
            if (Convert.ToInt32(selection.Type) != ppSelectionShapes)
            {
                return false;
            }

            dynamic shapes = selection.ShapeRange;
            // An empty shape range returns false without calling Flip.
            if (Convert.ToInt32(shapes.Count) <= 0)
            {
                return false;
            }

            shapes.Flip(flipCommand);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private bool SetMasterView(bool master)
    {
        if (!Connect(false))
        {
            return false;
        }

        try
        {
            dynamic window = Application.ActiveWindow;
            // Delegates to the overload that takes the window and does the switching.
            return SetMasterView(window, master);
        }
        catch
        {
            return false;
        }
    }
}
