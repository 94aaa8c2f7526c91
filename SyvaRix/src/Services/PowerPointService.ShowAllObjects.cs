/*
 * Sets every shape on the active slide to visible and returns counts of shapes found, updated and
 * failed; any outer error leaves the partial result.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public VisibilityResult ShowAllOnCurrentSlide()
    {
        var result = new VisibilityResult { Mode = "showAll" };

        try
        {
            dynamic slide = GetActiveSlide();
            if (slide == null)
            {
                // With no active slide, all counts stay zero.
                return result;
            }

            var shapes = slide.Shapes;
            result.TotalObjects = Convert.ToInt32(shapes.Count);

            // Shapes is indexed from 1, so the loop runs 1 through Count inclusive.
            for (var i = 1; i <= shapes.Count; i++)
            {
                try
                {
                    shapes.Item(i).Visible = true;
                    result.UpdatedObjects++;
                }
                catch
                {
                    // One shape failing is counted and the loop continues.
                    result.FailedObjects++;
                }
            }
        }
        catch
        {
        }

        return result;
    }
}
