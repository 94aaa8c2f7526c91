/*
 * Selects shapes in the active PowerPoint window, clears the selection, and switches between slide
 * master view and normal view. Selection falls back to coarser methods step by step: Select on
 * each shape, then a range of shapes by name on the active slide, then the first shape alone. The
 * toggle reads both the window's view type and the active pane's view type. It leaves master view
 * if either one reports it, and enters master view otherwise.
 */
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using DrawingPoint = System.Drawing.Point;

namespace SyvaRix.Services;

/// <summary>
/// 幻灯片服务类
/// </summary>
public sealed partial class PowerPointService
{
    private bool TrySelectShapes(List<dynamic> shapes)
    {
        if (shapes.Count == 0)
        {
            return false;
        }

        // The first successful Select replaces the current selection, and later calls pass
        // msoFalse to add to it. A shape that throws does not stop the others from being selected.
        var replaceSelection = msoTrue;
        var selected = false;
        foreach (var shape in shapes)
        {
            try
            {
                shape.Select(replaceSelection);
                selected = true;
                replaceSelection = msoFalse;
            }
            catch
            {
            }
        }

        if (selected)
        {
            return true;
        }

        try
        {
            var activeSlide = GetActiveSlide();
            if (activeSlide == null)
            {
                return false;
            }

            // Reached only when no shape could be selected on its own. The names are placed in an
            // object array for Shapes.Range.
            var target = shapes.Select(shape => (object)(string)shape.Name).ToArray();
            activeSlide.Shapes.Range(target).Select();
            return true;
        }
        catch
        {
            try
            {
                // This last resort selects just the first shape, so the final selection may hold
                // fewer shapes than were asked for.
                shapes.First().Select();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
    private bool ClearShapeSelection()
    {
        try
        {
            if (!Connect(false))
            {
                return false;
            }

            var window = Application.ActiveWindow;
            window.Selection.Unselect();
            return true;
        }
        catch
        {
            // If Unselect fails, selecting the view's slide is tried instead.
            try
            {
                var view = Application.ActiveWindow.View;
                view.Slide.Select();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public bool ToggleMasterView()
    {
        if (!Connect(false))
        {
            return false;
        }

        try
        {
            var window = Application.ActiveWindow;
            var viewType = ReadPowerPointViewType(window);
            var activePaneViewType = ReadPowerPointActivePaneViewType(window);
            return IsPowerPointMasterView(viewType) || IsPowerPointMasterView(activePaneViewType)
                ? SetMasterView(window, false)
                : SetMasterView(window, true);
        }
        catch
        {
            return false;
        }
    }

    public bool EnterSlideMasterView() => SetMasterView(true);

    public bool EnterNormalView() => SetMasterView(false);
}
