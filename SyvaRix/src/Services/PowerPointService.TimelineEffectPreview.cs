/*
 * Plays one animation by itself. The active slide is duplicated, every other effect is deleted
 * from the copy, and the remaining effect is set to start with the previous one at zero delay. The
 * view then switches to the copy and PowerPoint's AnimationPreview command runs. The copy, the
 * source slide id and the source selection are stored in the _animationTimelinePreview fields so
 * the cleanup methods can remove the copy and restore the source. Cleanup happens on a timer after
 * the effect's length, or at once if the command or any step fails; starting a preview first
 * clears any earlier one.
 */
namespace SyvaRix.Services
{
    using System;
    using System.Globalization;
    using System.Linq;

    public sealed partial class PowerPointService
    {
        public AnimationTimelineCommandResult PreviewAnimationTimelineEffect(int effectIndex)
        {
            if (effectIndex <= 0)
            {
                return new AnimationTimelineCommandResult { Error = "请先在时间轴中选择一个动画" };
            }

            if (!Connect(false))
            {
                return new AnimationTimelineCommandResult { Error = "未连接到当前 PowerPoint 演示文稿" };
            }

            try
            {
                // This is read before the cleanup call, so the stale-slide sweep is told whether
                // an earlier preview existed.
                var replacedExistingPreview = _animationTimelinePreviewSlideId > 0;
                CleanupAnimationTimelineEffectPreview(restoreSourceSelection: true);
                CleanupStaleAnimationTimelinePreviewSlides(replacedExistingPreview);

                dynamic sourceSlide = Application.ActiveWindow.View.Slide;
                dynamic sequence = sourceSlide.TimeLine.MainSequence;
                var effectCount = Convert.ToInt32(sequence.Count, CultureInfo.InvariantCulture);
                if (effectCount <= 0)
                {
                    return new AnimationTimelineCommandResult { Error = "当前幻灯片没有可预览的动画" };
                }

                // An index above the live count means the timeline changed since the client read
                // it.
                if (effectIndex > effectCount)
                {
                    return new AnimationTimelineCommandResult { Error = "所选动画已变化，请刷新时间轴后重试" };
                }

                dynamic sourceEffect = GetSequenceEffect(sequence, effectIndex);
                // The preview length is measured on the source effect, before the copy is altered.
                var previewDurationMilliseconds = CalculateAnimationTimelinePreviewDurationMilliseconds(sourceEffect);
                dynamic presentation = Application.ActivePresentation;
                dynamic sourceSlideId = ReadIntProperty(sourceSlide, "SlideID", 0);
                var sourceSelectionIds = ReadSelectedTimelineShapeIds().ToList();

                // Duplicate returns a range whose first item is the new copy.
                dynamic duplicatedRange = sourceSlide.Duplicate();
                dynamic previewSlide = duplicatedRange.Item(1);
                dynamic previewSlideId = ReadIntProperty(previewSlide, "SlideID", 0);
                // The fields are set straight after duplication, before later steps can throw, so
                // the cleanup in the catch block can find the copy.
                _animationTimelinePreviewPresentation = presentation;
                _animationTimelinePreviewSlide = previewSlide;
                _animationTimelinePreviewSlideId = (int)previewSlideId;
                _animationTimelinePreviewSourceSlideId = (int)sourceSlideId;
                _animationTimelinePreviewSourceSelectionIds = sourceSelectionIds;
                try
                {
                    // The tag links the copy to its source slide id; a failure to add it is
                    // ignored.
                    previewSlide.Tags.Add(AnimationTimelinePreviewSlideTag, sourceSlideId.ToString(CultureInfo.InvariantCulture));
                }
                catch
                {
                }

                dynamic previewSequence = previewSlide.TimeLine.MainSequence;
                // Deleting from the end keeps lower indexes stable, so the chosen effect ends up
                // as item 1. Example: with 5 effects and index 3, the loop deletes 5, 4, 2 and 1.
                for (var index = Convert.ToInt32(previewSequence.Count, CultureInfo.InvariantCulture); index >= 1; index--)
                {
                    if (index != effectIndex)
                    {
                        GetSequenceEffect(previewSequence, index).Delete();
                    }
                }

                dynamic previewEffect = GetSequenceEffect(previewSequence, 1);
                try
                {
                    // Each timing change is wrapped separately, so one rejected property does not
                    // stop the preview.
                    previewEffect.Timing.TriggerType = msoAnimTriggerWithPrevious;
                }
                catch
                {
                }
                try
                {
                    previewEffect.Timing.TriggerDelayTime = 0f;
                }
                catch
                {
                }

                // The copy is shown in the editor before the preview command runs; selecting its
                // shape and activating the window are best effort.
                Application.ActiveWindow.View.GotoSlide(Convert.ToInt32(previewSlide.SlideIndex, CultureInfo.InvariantCulture));

                try
                {
                    previewEffect.Shape.Select();
                }
                catch
                {
                }

                try
                {
                    Application.ActiveWindow.Activate();
                }
                catch
                {
                }

                var command = ExecuteAnimationTimelineCommand(
                    new[] { "AnimationPreview" },
                    "PowerPoint 当前版本不支持在编辑界面预览所选动画");
                // On failure, the copy is removed and the source selection restored before the
                // command's error is returned.
                if (!command.Success)
                {
                    CleanupAnimationTimelineEffectPreview(restoreSourceSelection: true);
                    return command;
                }

                ScheduleAnimationTimelineEffectPreviewCleanup(previewDurationMilliseconds);
                command.Message = "正在单独预览所选动画";
                // The client is told to refresh 180 ms after the preview length, shortly after the
                // scheduled cleanup time.
                command.RefreshAfterMilliseconds = previewDurationMilliseconds + 180;
                return command;
            }
            catch (Exception ex)
            {
                CleanupAnimationTimelineEffectPreview(restoreSourceSelection: true);
                return new AnimationTimelineCommandResult { Error = "所选动画预览失败：" + ex.Message };
            }
        }
    }
}
