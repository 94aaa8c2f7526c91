/*
 * Collects the text-bearing shapes under a shape as TextScaleTargets, each holding the shape and
 * its font size. Groups are walked recursively, so text inside nested groups ends up in one flat
 * list, while the group shapes themselves are never added.
 */
using System;
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    private sealed partial class ShapeSnapshot
    {
        private static void CaptureTextScaleTargets(dynamic shape, List<TextScaleTarget> targets)
        {
            if (ReadShapeType(shape) == msoGroup)
            {
                try
                {
                    dynamic children = shape.GroupItems;
                    dynamic count = Convert.ToInt32(children.Count);
                    // GroupItems is 1-based, and a child that throws is skipped without stopping
                    // its siblings.
                    for (int i = 1; i <= count; i++)
                    {
                        try
                        {
                            CaptureTextScaleTargets(children.Item(i), targets);
                        }
                        catch
                        {
                            // Ignore unreadable grouped shapes.
                        }
                    }
                }
                catch
                {
                }

                return;
            }

            // A shape is added only if it has a text frame, has text and gives a font size above
            // 0; ReadFontSize returns 0 when no size can be read.
            if (!HasAnyTextFrame(shape) || !HasAnyText(shape))
            {
                return;
            }

            var fontSize = ReadFontSize(shape);
            if (fontSize > 0)
            {
                targets.Add(new TextScaleTarget(shape, fontSize));
            }
        }
    }
}
