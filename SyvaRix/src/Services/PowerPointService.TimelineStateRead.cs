/*
 * Builds the animation timeline for the active slide. It sweeps stale preview slides, then records
 * slide identity, selection and clipboard state. It walks the main sequence, giving each effect a
 * display start and end on a simulated timeline and a click group. A revision signature summarises
 * the sequence, and total duration is never below 1 s. Any exception turns into an error on the
 * state.
 */
using System.Text;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public AnimationTimelineState GetAnimationTimeline()
    {
        var state = new AnimationTimelineState();
        if (!Connect(false))
        {
            state.Error = "未连接到当前 PowerPoint 演示文稿";
            return state;
        }

        try
        {
            // The sweep runs first, so if a leftover preview slide was active the window has moved
            // to its source before the slide is read.
            CleanupStaleAnimationTimelinePreviewSlides(false);
            dynamic slide = Application.ActiveWindow.View.Slide;
            state.SlideId = Convert.ToInt32(slide.SlideID, System.Globalization.CultureInfo.InvariantCulture);
            state.SlideNumber = Convert.ToInt32(slide.SlideIndex, System.Globalization.CultureInfo.InvariantCulture);
            state.SlideName = ReadStringProperty(slide, "Name", "幻灯片 " + state.SlideNumber);
            state.NativeTimelineAvailable = true;
            ReadSelectedTimelineShape(state);
            PopulateAnimationClipboardState(state);

            dynamic effects = slide.TimeLine.MainSequence;
            int effectCount = Convert.ToInt32(effects.Count, System.Globalization.CultureInfo.InvariantCulture);
            // cursor is the end of the previous effect. lastClickStart is the start of the latest
            // effect that is not with-previous. clickGroup counts click triggers.
            double cursor = 0;
            double lastClickStart = 0;
            int clickGroup = 0;
            var sequenceSignature = new StringBuilder()
                .Append(state.SlideId)
                .Append(':')
                .Append(effectCount);

            for (int index = 1; index <= effectCount; index++)
            {
                dynamic effect = GetSequenceEffect(effects, index);
                dynamic timing = effect.Timing;
                dynamic shape = effect.Shape;
                int trigger = ReadIntProperty(timing, "TriggerType", msoAnimTriggerOnPageClick);
                double triggerDelay = RoundTimelineSeconds(ReadDoubleProperty(timing, "TriggerDelayTime", 0d));
                // Duration is rounded and kept at 0.01 s or more.
                double durationSeconds = System.Math.Max(0.01, RoundTimelineSeconds(ReadDoubleProperty(timing, "Duration", 0.5)));
                dynamic textBuild = ReadAnimationTextBuild(effect, shape, durationSeconds);
                double rawRepeatCount = ReadDoubleProperty(timing, "RepeatCount", 1d);
                // A negative or infinite repeat count marks an endless repeat and is treated as a
                // factor of 1.
                bool isInfiniteRepeat = rawRepeatCount < 0 || double.IsInfinity(rawRepeatCount);
                double repeatCount = isInfiniteRepeat ? 1d : System.Math.Max(1d, rawRepeatCount);
                double repeatDuration = System.Math.Max(0d, ReadDoubleProperty(timing, "RepeatDuration", 0d));
                bool autoReverse = ReadIntProperty(timing, "AutoReverse", 0) != 0;
                double effectiveDuration = CalculateAnimationEffectiveDuration(textBuild.Duration, repeatCount, repeatDuration, autoReverse, isInfiniteRepeat);

                double start;
                switch (trigger)
                {
                    case msoAnimTriggerWithPrevious:
                        // The effect starts at its anchor plus its own delay. The anchor is the
                        // last effect that was not with-previous, which can be an after-previous
                        // effect.
                        start = lastClickStart + triggerDelay;
                        break;
                    case msoAnimTriggerAfterPrevious:
                        // The effect starts at the end of the immediately preceding effect.
                        start = cursor + triggerDelay;
                        break;
                    case msoAnimTriggerOnPageClick:
                    case msoAnimTriggerOnShapeClick:
                        // A click begins a new group. On this timeline it follows the previous end
                        // directly, with no gap for the wait.
                        clickGroup++;
                        start = cursor + triggerDelay;
                        break;
                    default:
                        // Any other trigger type is placed like after-previous and leaves the
                        // click group unchanged.
                        start = cursor + triggerDelay;
                        break;
                }

                // Example: A is a click effect lasting 1 s, placed 0 to 1 in group 1. B is
                // with-previous, delay 0.5, 1 s long, placed 0.5 to 1.5. C is after-previous, 2 s
                // long, placed 1.5 to 3.5. A negative start is clamped to 0.
                start = RoundTimelineSeconds(System.Math.Max(0d, start));
                int shapeId = ReadIntProperty(shape, "Id", 0);
                string shapeName = AnimationTimelineDisplayShapeName(shape, shapeId);
                int effectType = ReadIntProperty(effect, "EffectType", 0);
                bool isExit = ReadIntProperty(effect, "Exit", 0) != 0;

                var item = new AnimationTimelineItem
                {
                    EffectIndex = index,
                    ShapeId = shapeId,
                    ShapeName = shapeName,
                    EffectType = effectType,
                    EffectName = AnimationEffectName(effectType),
                    Category = AnimationEffectCategory(effectType, isExit),
                    Trigger = trigger,
                    TriggerName = AnimationTriggerName(trigger),
                    Delay = triggerDelay,
                    Duration = durationSeconds,
                    EffectiveDuration = effectiveDuration,
                    TextBuildDuration = textBuild.Duration,
                    TextBuildCount = textBuild.Count,
                    TextBuildDelay = textBuild.Delay,
                    HasTextBuild = textBuild.IsText,
                    TextUnitEffect = textBuild.TextUnitEffect,
                    TextParagraph = textBuild.Paragraph,
                    TextRangeStart = textBuild.TextRangeStart,
                    TextRangeLength = textBuild.TextRangeLength,
                    BuildByLevel = textBuild.BuildByLevel,
                    RepeatCount = repeatCount,
                    RepeatDuration = repeatDuration,
                    IsInfiniteRepeat = isInfiniteRepeat,
                    AutoReverse = autoReverse,
                    DisplayStart = start,
                    DisplayEnd = RoundTimelineSeconds(start + effectiveDuration),
                    ClickGroup = clickGroup,
                    IsExit = isExit
                };

                state.Items.Add(item);
                state.TotalDuration = System.Math.Max(state.TotalDuration, item.DisplayEnd);
                // With-previous effects share an anchor and never move it, so a run of them all
                // start relative to the same effect.
                if (trigger != msoAnimTriggerWithPrevious)
                {
                    lastClickStart = start;
                }

                // The cursor becomes this effect's end even if an earlier effect ends later. For
                // example, A runs 0 to 3 and B with-previous runs 0 to 1, so the next
                // after-previous effect starts at 1.
                cursor = item.DisplayEnd;
                // Each effect adds its index, shape, name length and name, type, trigger, timings,
                // text build count and repeat settings. Times are written to three decimals, so
                // changes smaller than that leave the signature unchanged.
                sequenceSignature
                    .Append('|')
                    .Append(index)
                    .Append(':')
                    .Append(shapeId)
                    .Append(':')
                    .Append(shapeName.Length)
                    .Append(':')
                    .Append(shapeName)
                    .Append(':')
                    .Append(effectType)
                    .Append(':')
                    .Append(trigger)
                    .Append(':')
                    .Append(triggerDelay.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(durationSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(effectiveDuration.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(textBuild.Count)
                    .Append(':')
                    .Append(repeatCount.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(isInfiniteRepeat ? '1' : '0');
            }

            // An empty sequence or a very short one still reports a total of 1 s.
            state.TotalDuration = System.Math.Max(1, RoundTimelineSeconds(state.TotalDuration));
            state.Revision = sequenceSignature.ToString();
            state.Success = true;
            return state;
        }
        catch (Exception ex)
        {
            // Items added before the exception stay in the state.
            state.Error = "读取当前幻灯片动画失败：" + ex.Message;
            return state;
        }
    }
}
