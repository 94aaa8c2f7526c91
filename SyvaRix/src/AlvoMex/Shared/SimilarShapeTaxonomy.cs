/*
 * Lists the families of shape that similarity matching sorts into, and the traits that can be
 * compared.
 */
using System;

namespace AlvoMex.Shared
{
    internal enum SimilarShapeFamily
    {
        Text,
        Shape,
        Image,
        Svg,
        Line,
        Group,
        Table,
        Chart,
        Placeholder
    }

    /// <summary>
    /// Signals combine bitwise: Size | Position is 16 + 128 = 144.
    /// </summary>
    [Flags]
    internal enum SimilarShapeSignal
    {
        None = 0,
        ShapeType = 1 << 0,
        Structure = 1 << 1,
        TextRole = 1 << 2,
        Style = 1 << 3,
        Size = 1 << 4,
        AspectRatio = 1 << 5,
        Stroke = 1 << 6,
        Position = 1 << 7
    }
}
