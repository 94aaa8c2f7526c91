/*
 * Gathers the font size of each text-bearing shape in a shapes collection into the caller's
 * collection, descending into groups. Each size comes from the range-level Font of the shape's
 * text range. A shape that throws adds nothing, and its COM references are released before the
 * next shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void CollectFontSizes(object? shapes, ICollection<double> sizes)
    {
        int count;
        try
        {
            // A null or unreadable collection makes this throw, and the method returns without
            // adding anything.
            count = Convert.ToInt32(((dynamic)shapes!).Count);
        }
        catch
        {
            return;
        }

        for (var i = 1; i <= count; i++)
        {
            dynamic? shape = null;
            dynamic? group = null;
            dynamic? textRange = null;
            dynamic? font = null;
            try
            {
                shape = ((dynamic)shapes!).Item(i);
                if (ReadInt(() => shape.Type, 0) == msoGroup)
                {
                    group = shape.GroupItems;
                    CollectFontSizes(group, sizes);
                    continue;
                }

                textRange = GetShapeTextRange(shape);
                if (textRange == null)
                {
                    continue;
                }

                font = textRange.Font;
                var size = ReadDouble(() => font.Size, 0d);
                // Only sizes strictly between 0 and 1000 are kept. For example, 18 is added, while
                // the 0 fallback used when reading fails is not.
                if (size > 0 && size < 1000)
                {
                    sizes.Add(size);
                }
            }
            catch
            {
            }
            finally
            {
                ReleaseComReference(font);
                ReleaseComReference(textRange);
                ReleaseComReference(group);
                ReleaseComReference(shape);
            }
        }
    }
}
