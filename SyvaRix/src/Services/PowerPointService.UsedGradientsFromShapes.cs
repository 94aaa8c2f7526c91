/*
 * Gathers up to maximum gradient fill definitions from a shape collection, recursing into groups
 * and tables. gradients and signatures are shared by every recursive call. The cap is checked on
 * entry and in the loop condition, so the walk stops once the list is full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Security.Principal;
using SyvaRix.Models;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private static void CollectUsedGradientsFromShapes(dynamic shapes, List<GradientFillDefinition> gradients, HashSet<string> signatures, int maximum)
        {
            if (gradients.Count >= maximum) return;
            try
            {
                int count = Convert.ToInt32(shapes.Count);
                for (int index = 1; index <= count && gradients.Count < maximum; index++)
                {
                    dynamic? shape = null;
                    try
                    {
                        shape = shapes.Item(index);
                        // Group members are searched in place of the group's own fill.
                        if (Convert.ToInt32(shape.Type) == msoGroup)
                        {
                            dynamic? groupItems = null;
                            try
                            {
                                groupItems = shape.GroupItems;
                                CollectUsedGradientsFromShapes(groupItems, gradients, signatures, maximum);
                            }
                            catch { }
                            finally { ReleaseComReference(groupItems); }
                            continue;
                        }
                        try { CollectGradient(shape.Fill, gradients, signatures, maximum); } catch { }
                        // The text fill is read through TextFrame2, whose font exposes a Fill
                        // object; it is only tried when the shape reports text.
                        try { if (Convert.ToInt32(shape.HasTextFrame) != 0 && Convert.ToInt32(shape.TextFrame.HasText) != 0) CollectGradient(shape.TextFrame2.TextRange.Font.Fill, gradients, signatures, maximum); } catch { }
                        // Runs outside the inner catches; a failure here falls to the per-shape
                        // catch and the walk moves on.
                        CollectUsedGradientsFromTable(shape, gradients, signatures, maximum);
                    }
                    catch
                    {
                    }
                    finally { ReleaseComReference(shape); }
                }
            }
            catch
            {
            }
        }
    }
}
