/*
 * Estimates in milliseconds how long to wait for one effect's preview, based on its duration, text
 * build, repeat and auto-reverse settings. Any failure reading these falls back to a fixed 1200
 * ms.
 */
using System;
using Microsoft.Win32;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private int CalculateAnimationTimelinePreviewDurationMilliseconds(dynamic effect)
    {
        try
        {
            var timing = effect.Timing;
            var shape = effect.Shape;
            var duration = Math.Max(0.01, ReadDoubleProperty(timing, "Duration", 0.5));
            var textBuild = ReadAnimationTextBuild(effect, shape, duration);
            var repeatCount = ReadDoubleProperty(timing, "RepeatCount", 1d);
            // A negative or infinite repeat count counts as endless. It is then treated as a
            // factor of 1, with a fixed preview length.
            var repeatIndefinitely = repeatCount < 0d || double.IsInfinity(repeatCount);
            var repeatFactor = repeatIndefinitely ? 1d : Math.Max(1d, repeatCount);
            var repeatDuration = Math.Max(0d, ReadDoubleProperty(timing, "RepeatDuration", 0d));
            var autoReverse = ReadIntProperty(timing, "AutoReverse", 0) != 0;
            var effectiveDuration = CalculateAnimationEffectiveDuration(textBuild.Duration, repeatFactor, repeatDuration, autoReverse, repeatIndefinitely);
            // An endless repeat previews for 2.5 s. Otherwise the effective duration is clamped to
            // 0.2..7 s.
            var totalSeconds = repeatIndefinitely ? 2.5 : Math.Min(7d, Math.Max(0.2, effectiveDuration));
            const int minimum = 700;
            const int maximum = 7500;
            // 420 ms is added, then the result is clamped to 700..7500. For example, 1.5 s gives
            // 1500+420=1920, while 0.2 s gives 620 and rises to 700.
            return Math.Max(minimum, Math.Min(maximum, (int)Math.Ceiling(totalSeconds * 1000d) + 420));
        }
        catch
        {
            return 1200;
        }
    }
}
