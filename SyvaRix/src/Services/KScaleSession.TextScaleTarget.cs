/*
 * Pairs a shape object with a font size in a private record.
 */
using System.Collections.Concurrent;

namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    private sealed record TextScaleTarget(object Shape, double FontSize);

    private sealed partial class ShapeSnapshot
    {
    }
}
