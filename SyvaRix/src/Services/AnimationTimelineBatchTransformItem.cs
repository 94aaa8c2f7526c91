/*
 * Target display start and duration for one effect in a batch transform; duration defaults to 0.5.
 */
namespace SyvaRix.Services;

public sealed class AnimationTimelineBatchTransformItem
{
    public int EffectIndex { get; set; }

    public double DisplayStart { get; set; }

    public double Duration { get; set; } = 0.5;
}
