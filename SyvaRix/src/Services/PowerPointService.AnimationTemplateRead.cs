/*
 * Converts one live effect into the AnimationEffectTemplate stored on the animation clipboard.
 */
using System;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        /// <summary>
        /// Unreadable properties fall back to effect type 0, a page-click trigger, zero delay, a
        /// 0.5 s duration and not exit. Duration never drops below 0.01 after rounding.
        /// </summary>
        private static AnimationEffectTemplate ReadAnimationEffectTemplate(dynamic effect)
        {
            dynamic timing = effect.Timing;
            return new AnimationEffectTemplate
            {
                EffectType = ReadIntProperty(effect, "EffectType", 0),
                Trigger = NormalizeTimelineTrigger(ReadIntProperty(timing, "TriggerType", msoAnimTriggerOnPageClick)),
                Delay = RoundTimelineSeconds(ReadDoubleProperty(timing, "TriggerDelayTime", 0d)),
                Duration = Math.Max(0.01, RoundTimelineSeconds(ReadDoubleProperty(timing, "Duration", 0.5))),
                IsExit = ReadIntProperty(effect, "Exit", 0) != 0,
                Direction = ReadAnimationDirection(effect)
            };
        }
    }
}
