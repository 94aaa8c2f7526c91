/*
 * Gathers a dynamic shape's text scale targets into a fresh list and returns it.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    private sealed partial class ShapeSnapshot
    {
        private static IReadOnlyList<TextScaleTarget> CaptureTextScaleTargets(dynamic shape)
        {
            var targets = new List<TextScaleTarget>();
            // Because shape is dynamic, this overload call is bound at runtime; the overload
            // appends into targets.
            CaptureTextScaleTargets(shape, targets);
            return targets;
        }
    }
}
