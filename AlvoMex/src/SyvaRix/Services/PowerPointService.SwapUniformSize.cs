/*
 * Resizes or repositions shapes taken from GetSelectedShapes through late-bound dynamic property
 * access. SwapObjects exchanges position and size between exactly two selected shapes. UniformSize
 * copies the last selected shape's width, height or both onto the other shapes and reports
 * per-shape success and failure counts in a UniformSizeResult.
 */
using System;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public void SwapObjects()
        {
            var selected = GetSelectedShapes();
            // Any selection other than exactly two shapes leaves everything unchanged.
            if (selected.Count != 2)
            {
                return;
            }

            dynamic first = selected[0];
            dynamic second = selected[1];
            try
            {
                // All eight values are read before any write, so the second shape receives the
                // first shape's original geometry.
                double left = first.Left;
                double top = first.Top;
                double width = first.Width;
                double height = first.Height;
                double otherLeft = second.Left;
                double otherTop = second.Top;
                double otherWidth = second.Width;
                double otherHeight = second.Height;
                first.Left = otherLeft;
                first.Top = otherTop;
                first.Width = otherWidth;
                first.Height = otherHeight;
                second.Left = left;
                second.Top = top;
                second.Width = width;
                second.Height = height;
            }
            catch
            {
            }
        }

        public UniformSizeResult UniformSize(string mode)
        {
            var result = new UniformSizeResult();
            var shapes = GetSelectedShapes();
            result.SelectedObjects = shapes.Count;
            if (shapes.Count < 2)
            {
                return result;
            }

            // The last selected shape is the reference, and ReferenceIndex records its position
            // counted from one. With three shapes, it is 3.
            dynamic reference = shapes[shapes.Count - 1];
            result.ReferenceIndex = shapes.Count;
            double width = reference.Width;
            double height = reference.Height;

            foreach (dynamic shape in shapes.Take(shapes.Count - 1))
            {
                try
                {
                    // A mode other than "width", "height" or "both" changes nothing, yet each
                    // shape is still counted as updated.
                    if (mode == "width" || mode == "both")
                    {
                        shape.Width = width;
                    }

                    if (mode == "height" || mode == "both")
                    {
                        shape.Height = height;
                    }

                    result.UpdatedObjects += 1;
                }
                catch
                {
                    result.FailedObjects += 1;
                }
            }

            return result;
        }
    }
}
