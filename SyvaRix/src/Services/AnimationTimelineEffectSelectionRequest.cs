/*
 * Selection request carrying effect indices and shape IDs as two separate lists, both starting
 * empty.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed class AnimationTimelineEffectSelectionRequest
{
    public List<int> EffectIndices { get; set; } = new();

    public List<int> ShapeIds { get; set; } = new();
}
