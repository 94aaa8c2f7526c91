/*
 * Recursively collects picture shapes from a shape. Hidden shapes are skipped, groups are walked
 * through GroupItems, and any other shape is added when IsDirectOriginalPictureShape accepts it.
 */
using System.Windows.Forms;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void CollectOriginalPictureShapeCandidates(object? shapeObject, ICollection<object> candidates)
    {
        if (shapeObject == null)
        {
            return;
        }

        dynamic shape = shapeObject;

        try
        {
            // A Visible value read as 0 means hidden; if Visible cannot be read, the shape is
            // still considered.
            if (Convert.ToInt32(shape.Visible) == 0)
            {
                return;
            }
        }
        catch
        {
        }

        try
        {
            // If reading Type throws, the shape falls through to the picture test below.
            if (Convert.ToInt32(shape.Type) == msoGroup)
            {
                dynamic groupItems = shape.GroupItems;
                var childCount = Convert.ToInt32(groupItems.Count);
                for (var itemIndex = 1; itemIndex <= childCount; itemIndex++)
                {
                    CollectOriginalPictureShapeCandidates(groupItems.Item(itemIndex), candidates);
                }

                // A group is never added itself, only the descendants that qualify.
                return;
            }
        }
        catch
        {
        }

        if (IsDirectOriginalPictureShape(shape))
        {
            candidates.Add(shape);
        }
    }
}
