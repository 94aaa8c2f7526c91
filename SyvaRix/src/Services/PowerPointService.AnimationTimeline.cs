/*
 * Declares two enums inside PowerPointService, one private and one internal, and an internal
 * snapshot holding one effect's original index, trigger, display start, effective duration and
 * delay.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private enum FontObjectScope
    {
        Slide,
        Master,
        Notes,
    }

    internal enum PresentationTextRole
    {
        Title,
        Body,
    }
}

internal sealed class AnimationTimelineReorderTimingSnapshot
{
    public int OriginalEffectIndex { get; set; }
    public int Trigger { get; set; }
    public double DisplayStart { get; set; }
    public double EffectiveDuration { get; set; }
    public double Delay { get; set; }
}
