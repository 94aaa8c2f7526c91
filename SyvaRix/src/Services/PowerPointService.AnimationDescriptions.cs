/*
 * Turns an effect's raw settings into the strings used by the animation library and timeline.
 * These are a signature that ReadAnimationPreset uses inside the preset Id, a category chosen from
 * effect-type ranges, and a readable description. The file also copies the clipboard fields into a
 * timeline state.
 */
using System.Globalization;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private const int FirstEmphasisEffectType = 54;
    private const int FirstMotionPathEffectType = 86;
    private const int LastMotionPathEffectType = 149;


    /// <summary>
    /// Returns 0 when the effect has no readable direction, and AddAnimationEffect treats 0 as
    /// leaving the direction unset.
    /// </summary>
    private static int ReadAnimationDirection(dynamic effect)
    {
        try
        {
            return Convert.ToInt32(effect.EffectParameters.Direction, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    internal static string AnimationPresetSignature(
        int effectType,
        int trigger,
        double delay,
        double duration,
        bool isExit,
        int direction)
    {
        // Snaps the value to the nearest 0.05 s so that small floating-point noise gives the same
        // signature. For example, a delay of 0.123 gives 0.123 / 0.05 = 2.46, which rounds to 2
        // and is written as 0.10.
        var quantizedDelay = Math.Round(delay / 0.05, MidpointRounding.AwayFromZero) * 0.05;
        var quantizedDuration = Math.Round(duration / 0.05, MidpointRounding.AwayFromZero) * 0.05;
        // Produces six hyphen-joined fields with invariant formatting. For example, effect type
        // 10, delay 0.10, duration 0.50, not exit and direction 0 give
        // "10-<trigger>-0.10-0.50-0-0".
        return effectType.ToString(CultureInfo.InvariantCulture) + "-" +
               trigger.ToString(CultureInfo.InvariantCulture) + "-" +
               quantizedDelay.ToString("0.00", CultureInfo.InvariantCulture) + "-" +
               quantizedDuration.ToString("0.00", CultureInfo.InvariantCulture) + "-" +
               (isExit ? "1" : "0") + "-" +
               direction.ToString(CultureInfo.InvariantCulture);
    }

    internal static string AnimationEffectCategory(int effectType, bool isExit)
    {
        // The exit flag takes precedence over the type ranges.
        if (isExit)
        {
            return "退出";
        }

        // Types 86 through 149 inclusive are motion paths and 54 through 85 are emphasis (60, for
        // example, is emphasis). Anything else, including 0 for an unreadable type, is entrance.
        if (effectType >= FirstMotionPathEffectType && effectType <= LastMotionPathEffectType)
        {
            return "动作路径";
        }

        if (effectType >= FirstEmphasisEffectType && effectType < FirstMotionPathEffectType)
        {
            return "强调";
        }

        return "进入";
    }

    internal static string AnimationEffectDescription(string effectName, int trigger, double delay, double duration, bool isExit)
    {
        // Exit effects get a fixed phrase, and the effect name is not used for them.
        var behavior = isExit
            ? "让对象退出画面"
            : "让对象以“" + effectName + "”方式呈现";
        return behavior + "；" +
               AnimationTriggerName(trigger) + "，延迟 " +
               delay.ToString("0.00", CultureInfo.InvariantCulture) + " 秒，持续 " +
               duration.ToString("0.00", CultureInfo.InvariantCulture) + " 秒。";
    }

    private void PopulateAnimationClipboardState(AnimationTimelineState state)
    {
        state.HasAnimationClipboard = _animationClipboard.Count > 0;
        state.AnimationClipboardSource = _animationClipboardSource;
        state.AnimationClipboardEffectCount = _animationClipboard.Count;
        state.AnimationClipboardTruncated = _animationClipboardTruncated;
    }
}
