/*
 * Request listing the shape IDs to select; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed class AnimationTimelineShapeSelectionRequest
{
    public List<int> ShapeIds { get; set; } = new();
}
