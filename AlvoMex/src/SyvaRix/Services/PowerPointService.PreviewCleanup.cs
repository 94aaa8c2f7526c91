/*
 * Schedules the animation timeline preview cleanup on a Windows Forms timer, replacing any timer
 * still pending.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Windows.Interop;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using SyvaRix.Models;
using SyvaRix.Native;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private System.Windows.Forms.Timer _animationTimelinePreviewCleanupTimer;

        private void ScheduleAnimationTimelineEffectPreviewCleanup(int delayMilliseconds)
        {
            // Stopping and disposing the previous timer means repeated calls restart the countdown
            // instead of stacking timers.
            _animationTimelinePreviewCleanupTimer?.Stop();
            _animationTimelinePreviewCleanupTimer?.Dispose();
            // The delay is clamped to 700–7500 ms, so 200 becomes 700 and 10000 becomes 7500.
            var timer = new System.Windows.Forms.Timer { Interval = Math.Max(700, Math.Min(7500, delayMilliseconds)) };
            timer.Tick += (sender, e) => CleanupAnimationTimelineEffectPreview(true);
            _animationTimelinePreviewCleanupTimer = timer;
            timer.Start();
        }
    }
}
