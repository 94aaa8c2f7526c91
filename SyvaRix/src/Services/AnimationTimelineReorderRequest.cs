/*
 * Request to move the effect at EffectIndex to TargetIndex; both default to 0.
 */
namespace SyvaRix.Services;

public sealed class AnimationTimelineReorderRequest
{
    public int EffectIndex { get; set; }

    public int TargetIndex { get; set; }
}
