/*
 * Decides whether a shape still matches a captured placement snapshot. A match needs the same
 * shape type, the same name ignoring case when requireName is set, position and size each within
 * 0.75, rotation within 0.1, and a picture fill when the snapshot is for a fill replacement. Any
 * property read that throws counts as no match.
 */
using System;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private static bool MatchesReplacementSnapshot(object shape, PptPicturePlacement placement, bool requireName)
        {
            try
            {
                // The type check runs first, so a shape of another type is rejected before any
                // geometry is read.
                if (Convert.ToInt32(((dynamic)shape).Type) != placement.ShapeType)
                {
                    return false;
                }

                // Names are only compared when requireName is set and the snapshot has a non-blank
                // name; otherwise any name passes.
                if (requireName && !string.IsNullOrWhiteSpace(placement.ShapeName) && !string.Equals(Convert.ToString(((dynamic)shape).Name), placement.ShapeName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Example: a snapshot Left of 100.0 matches a shape at 100.6 (difference 0.6) but
                // not one at 100.8 (difference 0.8).
                double left = Math.Abs(Convert.ToDouble(((dynamic)shape).Left) - placement.Left);
                if (left > 0.75)
                {
                    return false;
                }

                double top = Math.Abs(Convert.ToDouble(((dynamic)shape).Top) - placement.Top);
                if (top > 0.75)
                {
                    return false;
                }

                double width = Math.Abs(Convert.ToDouble(((dynamic)shape).Width) - placement.Width);
                if (width > 0.75)
                {
                    return false;
                }

                double height = Math.Abs(Convert.ToDouble(((dynamic)shape).Height) - placement.Height);
                if (height > 0.75)
                {
                    return false;
                }

                // Rotation uses a tighter tolerance: a 0.05 difference matches, 0.2 does not.
                double rotation = Math.Abs(Convert.ToDouble(((dynamic)shape).Rotation) - placement.Rotation);
                if (rotation > 0.1)
                {
                    return false;
                }

                // Fill snapshots also require the shape to still have a picture fill; other
                // snapshots pass once the geometry fits.
                return !placement.ReplacePictureFill
                    || Convert.ToInt32(((dynamic)shape).Fill.Type) == msoFillPicture;
            }
            catch
            {
                return false;
            }
        }
    }
}
