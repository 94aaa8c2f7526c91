/*
 * Duplicates each selected shape on top of its original, restacks each copy directly above its
 * original, and then selects the copies. A shape whose duplication fails is left out of the new
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public void DuplicateInPlace()
    {
        var shapes = GetSelectedShapes();
        if (shapes.Count == 0)
        {
            return;
        }

        var duplicates = new List<object>();
        foreach (dynamic shape in shapes)
        {
            try
            {
                double left = shape.Left;
                double top = shape.Top;
                // Duplicate returns a range whose first item is the copy, and the copy is moved
                // back to the Left and Top read beforehand.
                var duplicate = shape.Duplicate().Item(1);
                duplicate.Left = left;
                duplicate.Top = top;
                MoveDuplicateJustAboveOriginal(shape, duplicate);
                duplicates.Add(duplicate);
            }
            catch
            {
            }
        }

        SelectShapes(duplicates);
    }

    private static void MoveDuplicateJustAboveOriginal(dynamic original, dynamic duplicate)
    {
        try
        {
            var attempts = 0;
            // Each pass re-reads both positions and moves the copy one layer toward original + 1.
            // Example: with the original at 3 and the copy at 10, six send-backward steps bring
            // the copy to 4. The 500-pass cap stops the loop if the target is never reached.
            while (attempts++ < 500)
            {
                var originalPosition = Convert.ToInt32(original.ZOrderPosition);
                var current = Convert.ToInt32(duplicate.ZOrderPosition);
                var target = originalPosition + 1;
                if (current == target)
                {
                    return;
                }

                duplicate.ZOrder(current > target ? msoSendBackward : msoBringForward);
            }
        }
        catch
        {
        }
    }

    public void SelectShapes(IEnumerable<object> shapes)
    {
        var list = shapes.ToList();
        TrySelectShapes(list);
    }
}
