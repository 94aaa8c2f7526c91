using System;
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void AddShapeIfValid(dynamic shape, List<object> result, HashSet<string> keys)
    {
        try
        {
            _ = shape.Left;
            _ = shape.Top;
            _ = shape.Width;
            _ = shape.Height;
        }
        catch
        {
            return;
        }

        string key = GetShapeKey(shape);
        if (keys.Add(key))
        {
            result.Add(shape);
        }
    }

    private static string GetShapeKey(dynamic shape)
    {
        try
        {
            string idText = Convert.ToString(shape.Id);
            if (!string.IsNullOrWhiteSpace(idText))
            {
                return "id:" + idText;
            }
        }
        catch
        {
        }

        try
        {
            string name = Convert.ToString(shape.Name);
            if (!string.IsNullOrWhiteSpace(name))
            {
                return "name:" + name;
            }
        }
        catch
        {
        }

        return "hash:" + shape.GetHashCode();
    }
}
