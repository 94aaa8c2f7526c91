/*
 * Timing edit for one effect by index, with trigger defaulting to 1 and duration to 0.5.
 */
namespace SyvaRix.Services;

public sealed class AnimationTimelineEffectUpdate
{
    public int EffectIndex { get; set; }

    public int Trigger { get; set; } = 1;

    public double Delay { get; set; }

    public double Duration { get; set; } = 0.5;
}
