/*
 * Request naming a timing mode string and the effect indices it applies to; both default to empty.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed class AnimationTimelineBatchTimingRequest
{
    public string Mode { get; set; } = string.Empty;

    public List<int> EffectIndices { get; set; } = new();
}
