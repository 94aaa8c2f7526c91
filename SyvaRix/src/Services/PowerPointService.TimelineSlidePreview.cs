/*
 * Animation preview and wrappers around native commands. The slide preview clears any earlier
 * effect preview and stale preview slides, then requires at least one main-sequence effect. It
 * activates the window and runs the AnimationPreview ribbon command.
 * ExecuteAnimationTimelineCommand tries command ids in order. MutateAnimationTimeline runs a
 * change on the main sequence and returns the refreshed timeline. Two static helpers group effects
 * by the click that starts them.
 */
using System;
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{

    public AnimationTimelineCommandResult PreviewAnimationTimelineSlide()
    {
        if (!Connect(false))
        {
            return new AnimationTimelineCommandResult { Error = "未连接到当前 PowerPoint 演示文稿" };
        }

        try
        {
            // This is read before CleanupAnimationTimelineEffectPreview runs. A preview slide
            // present on entry then forces the stale-slide sweep, bypassing its
            // once-per-presentation skip.
            var hadSlidePreview = _animationTimelinePreviewSlideId > 0;
            CleanupAnimationTimelineEffectPreview(restoreSourceSelection: true);
            CleanupStaleAnimationTimelinePreviewSlides(hadSlidePreview);

            dynamic application = Application!;
            dynamic window = application.ActiveWindow;
            dynamic sequence = window.View.Slide.TimeLine.MainSequence;
            // An empty main sequence returns an error without running the command.
            if (Convert.ToInt32(sequence.Count, System.Globalization.CultureInfo.InvariantCulture) <= 0)
            {
                return new AnimationTimelineCommandResult { Error = "当前幻灯片没有可预览的动画" };
            }

            try
            {
                dynamic activeWindow = Application!.ActiveWindow;
                // If activation fails, preview still goes ahead.
                activeWindow.Activate();
            }
            catch
            {
                // Non-fatal: user can focus PowerPoint manually.
            }

            var result = ExecuteAnimationTimelineCommand(
                ["AnimationPreview"],
                "PowerPoint 当前版本不支持在编辑界面预览动画");
            if (result.Success)
            {
                result.Message = "正在当前编辑界面预览本页全部动画";
            }
            return result;
        }
        catch (Exception ex)
        {
            return new AnimationTimelineCommandResult { Error = "当前页动画预览失败：" + ex.Message };
        }
    }

    /// <summary>
    /// PreviewAnimationTimeline has the same behaviour as PreviewAnimationTimelineSlide.
    /// </summary>
    public AnimationTimelineCommandResult PreviewAnimationTimeline() => PreviewAnimationTimelineSlide();

    public AnimationTimelineCommandResult OpenNativeAnimationPane()
    {
        // The first id that executes without throwing wins; the error text is used only if all of
        // them fail.
        return ExecuteAnimationTimelineCommand(
            ["AnimationCustom", "AnimationPane", "AnimationPaneShow", "AnimationPaneOpen"],
            "无法打开 PowerPoint 原生动画窗格");
    }

    /// <summary>
    /// The mutation receives the main sequence and runs only when it holds at least one effect. Any
    /// exception becomes operationName followed by "失败：" and the message.
    /// </summary>
    private AnimationTimelineMutationResult MutateAnimationTimeline(string operationName, Action<dynamic> mutation)
    {
        var result = new AnimationTimelineMutationResult();
        if (!Connect(false))
        {
            result.Error = "未连接到当前 PowerPoint 演示文稿";
            return result;
        }

        try
        {
            dynamic window = Application!.ActiveWindow;
            dynamic sequence = window.View.Slide.TimeLine.MainSequence;
            var effectCount = Convert.ToInt32(sequence.Count, System.Globalization.CultureInfo.InvariantCulture);
            if (effectCount <= 0)
            {
                result.Error = "当前幻灯片没有可调整的动画";
                return result;
            }

            // Started before the mutation makes any change.
            TryStartTimelineUndoEntry();
            mutation(sequence);
            result.Success = true;
            result.State = GetAnimationTimeline();
            return result;
        }
        catch (Exception ex)
        {
            result.Error = operationName + "失败：" + ex.Message;
            return result;
        }
    }

    private AnimationTimelineCommandResult ExecuteAnimationTimelineCommand(string[] commandIds, string fallbackError)
    {
        var result = new AnimationTimelineCommandResult();
        if (!Connect(false))
        {
            result.Error = "未连接到当前 PowerPoint 演示文稿";
            return result;
        }

        // Each failing command id is ignored. fallbackError is reported only after all of them
        // fail.
        foreach (var commandId in commandIds)
        {
            try
            {
                Application!.CommandBars.ExecuteMso(commandId);
                result.Success = true;
                return result;
            }
            catch
            {
            }
        }

        result.Error = fallbackError;
        return result;
    }

    /// <summary>
    /// triggerTypes is 0-based while effectIndex is 1-based; invalid input gives -1. The method
    /// counts click triggers among the first effectIndex effects. Example [click, with, after,
    /// click]: indexes 1 to 3 give 1 and index 4 gives 2. Effects before the first click are in
    /// group 0.
    /// </summary>
    internal static int CalculateAnimationTimelinePreviewClickIndex(
        IReadOnlyList<int> triggerTypes,
        int effectIndex)
    {
        if (triggerTypes == null || effectIndex <= 0 || effectIndex > triggerTypes.Count)
        {
            return -1;
        }

        var clickIndex = 0;
        for (var index = 0; index < effectIndex; index++)
        {
            var triggerType = triggerTypes[index];
            // PowerPoint OLE timeline treats only click/manual advance events as
            // advancing the animation timeline. "With previous" and "after
            // previous" must share the same timeline click, otherwise a later
            // single effect ends up after several independent clicks.
            if (triggerType == msoAnimTriggerOnPageClick ||
                triggerType == msoAnimTriggerOnShapeClick)
            {
                clickIndex++;
            }
        }

        return clickIndex;
    }

    /// <summary>
    /// Counts the effects that share the click index of effectIndex. With [click, with, after,
    /// click], effectIndex 2 gives 3. Invalid input gives 0. The helper is called once per effect,
    /// so the cost grows with the square of the list length.
    /// </summary>
    internal static int CountAnimationTimelinePreviewTriggerGroup(IReadOnlyList<int> triggerTypes, int effectIndex)
    {
        if (triggerTypes == null || effectIndex <= 0 || effectIndex > triggerTypes.Count)
        {
            return 0;
        }

        var groupIndex = CalculateAnimationTimelinePreviewClickIndex(triggerTypes, effectIndex);
        var count = 0;
        for (var index = 1; index <= triggerTypes.Count; index++)
        {
            if (CalculateAnimationTimelinePreviewClickIndex(triggerTypes, index) == groupIndex)
            {
                count++;
            }
        }

        return count;
    }
}
