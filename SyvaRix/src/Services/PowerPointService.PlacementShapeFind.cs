/*
 * Finds the shape on a slide that a saved picture placement should replace, and returns null
 * whenever the match is in doubt. The placement must first pass HasSafeReplacementSnapshot. Each
 * shape is then checked with MatchesReplacementSnapshot: an ID match wins at once, and otherwise a
 * name-based match is accepted only when exactly one shape qualifies.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    internal static dynamic? FindShapeForPlacement(dynamic slideObject, PptPicturePlacement placement)
    {
        if (!HasSafeReplacementSnapshot(placement))
        {
            return null;
        }

        try
        {
            dynamic shapes = slideObject.Shapes;
            int shapeCount = Convert.ToInt32(shapes.Count);
            dynamic? nameMatch = null;
            int nameMatches = 0;

            // The Shapes collection is indexed from 1, so the loop runs from 1 to Count inclusive.
            for (int shapeIndex = 1; shapeIndex <= shapeCount; shapeIndex++)
            {
                dynamic shape = shapes.Item(shapeIndex);
                int shapeId;

                try
                {
                    shapeId = Convert.ToInt32(shape.Id);
                }
                catch
                {
                    // If any shape's Id can't be read, ID matching can't be relied on, so the
                    // whole search stops.
                    return null;
                }

                bool idMatches = placement.ShapeId > 0 && shapeId == placement.ShapeId;
                // A shape whose ID matches doesn't also need a matching name; every other shape
                // does.
                if (MatchesReplacementSnapshot(shape, placement, requireName: !idMatches))
                {
                    if (idMatches)
                    {
                        return shape;
                    }

                    nameMatch = shape;
                    nameMatches++;
                }
                else if (idMatches)
                {
                    // A shape with the right ID but a different snapshot also rules out the name
                    // fallback.
                    return null;
                }
            }

            // Two or more name matches are ambiguous, such as two copies of a picture, so nothing
            // is returned.
            if (nameMatches == 1)
            {
                return nameMatch;
            }
        }
        catch
        {
        }

        return null;
    }

    private static bool HasSafeReplacementSnapshot(PptPicturePlacement placement)
    {
        // The placement must be a replacement with finite bounds, positive size and a known shape
        // type, and it must be either a picture or a picture-fill replacement.
        return placement.ReplaceTarget &&
               placement.HasBounds &&
               placement.ShapeType > 0 &&
               IsFinite(placement.Left) &&
               IsFinite(placement.Top) &&
               IsFinite(placement.Width) &&
               IsFinite(placement.Height) &&
               IsFinite(placement.Rotation) &&
               placement.Width > 0.0d &&
               placement.Height > 0.0d &&
               (placement.ReplacePictureFill ||
                placement.ShapeType == msoLinkedPicture ||
                placement.ShapeType == msoPicture);
    }
}
