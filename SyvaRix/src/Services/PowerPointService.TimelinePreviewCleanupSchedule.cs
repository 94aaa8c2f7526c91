/*
 * Schedules a delayed cleanup of the animation timeline effect preview on a WinForms timer,
 * replacing any pending cleanup timer.
 */
using System;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ScheduleAnimationTimelineEffectPreviewCleanup(int delayMilliseconds)
    {
        // Stopping and disposing the earlier timer means only the latest scheduled cleanup ticks.
        _animationTimelinePreviewCleanupTimer?.Stop();
        _animationTimelinePreviewCleanupTimer?.Dispose();
        // The delay is clamped to 700–7500 ms, so 10000 becomes 7500 and 100 becomes 700.
        var timer = new Timer
        {
            Interval = Math.Max(700, Math.Min(7500, delayMilliseconds))
        };
        timer.Tick += (_, _) => CleanupAnimationTimelineEffectPreview(true);
        _animationTimelinePreviewCleanupTimer = timer;
        timer.Start();
    }
}
