/*
 * Mutable snapshot of one effect row on an animation timeline. It records the target shape, effect
 * type and name, trigger, delay and duration, text-build and repeat settings, and the display
 * start and end.
 */
namespace SyvaRix.Services;

public sealed class AnimationTimelineItem
{
    public int EffectIndex { get; set; }

    public int ShapeId { get; set; }

    public string ShapeName { get; set; } = string.Empty;

    public int EffectType { get; set; }

    public string EffectName { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to a fixed non-empty category label, unlike the other string fields, which start
    /// empty.
    /// </summary>
    public string Category { get; set; } = "进入";

    public int Trigger { get; set; }

    public string TriggerName { get; set; } = string.Empty;

    public double Delay { get; set; }

    public double Duration { get; set; }

    public double EffectiveDuration { get; set; }

    public int TextBuildCount { get; set; } = 1;

    public double TextBuildDuration { get; set; }

    public double TextBuildDelay { get; set; }

    public bool HasTextBuild { get; set; }

    public int TextParagraph { get; set; }

    public int TextRangeStart { get; set; }

    public int TextRangeLength { get; set; }

    public int BuildByLevel { get; set; }

    /// <summary>
    /// Defaults to -1, a value distinct from 0. TextBuildCount and RepeatCount, by contrast, start
    /// at 1.
    /// </summary>
    public int TextUnitEffect { get; set; } = -1;

    public double RepeatDuration { get; set; }

    public double RepeatCount { get; set; } = 1;

    public bool IsInfiniteRepeat { get; set; }

    public bool AutoReverse { get; set; }

    public double DisplayStart { get; set; }

    public double DisplayEnd { get; set; }

    public int ClickGroup { get; set; }

    public bool IsExit { get; set; }
}
