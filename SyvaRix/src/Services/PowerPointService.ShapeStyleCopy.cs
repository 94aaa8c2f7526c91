/*
 * Gathers the shapes selected in the active PowerPoint window, then copies formatting from the
 * first one, applies it to all of them, or clears their fills. Each action reads the selection
 * again.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public List<dynamic> GetSelectedShapes()
    {
        var shapes = new List<dynamic>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        try
        {
            if (!Connect(false))
            {
                return shapes;
            }

            dynamic selection = Application.ActiveWindow.Selection;

            try
            {
                // Shapes inside a group are tried first. The plain ShapeRange, and then the shape
                // holding selected text, are used only if nothing was found before.
                TryAddShapeRange(selection.ChildShapeRange, shapes, seen);
            }
            catch
            {
            }

            if (shapes.Count == 0)
            {
                try
                {
                    TryAddShapeRange(selection.ShapeRange, shapes, seen);
                }
                catch
                {
                }
            }

            if (shapes.Count == 0)
            {
                try
                {
                    TryAddShapeFromTextSelection(selection, shapes, seen);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        // Any failure, including no connection, gives an empty or partial list instead of an
        // exception.
        return shapes;
    }

    public bool CopySelectedShapeStyle()
    {
        var selected = GetSelectedShapes();
        if (selected.Count == 0)
        {
            return false;
        }

        try
        {
            // Only the first shape's formatting is picked up.
            selected[0].PickUp();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool ApplyStyleToSelectedShapes()
    {
        var applied = false;
        foreach (var shape in GetSelectedShapes())
        {
            try
            {
                shape.Apply();
                applied = true;
            }
            catch
            {
            }
        }

        return applied;
    }

    public bool ClearSelectedShapeFill()
    {
        var cleared = false;
        foreach (var shape in GetSelectedShapes())
        {
            // Using |= keeps the result true once any fill is cleared, and still clears every
            // shape.
            cleared |= ClearShapeFill(shape);
        }

        return cleared;
    }
}
