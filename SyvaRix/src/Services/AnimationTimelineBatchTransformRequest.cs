/*
 * Wraps the per-effect items of a batch transform; the list starts empty, not null.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed class AnimationTimelineBatchTransformRequest
{
    public List<AnimationTimelineBatchTransformItem> Items { get; set; } = new();
}
