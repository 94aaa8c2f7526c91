using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Xml.XPath;

namespace SyvaRix.Services {
  /// <summary>
  /// 演示动画时间轴相关方法：调整特定效果属性 + 批量删除。
  /// UpdateAnimationTimelineEffect 复用 GetSequenceEffect 来定位并修改单个效果。
  /// </summary>
  public sealed partial class PowerPointService {
    // 修改指定顺序效果的触发方式、延迟与时长。
    public AnimationTimelineMutationResult UpdateAnimationTimelineEffect(AnimationTimelineEffectUpdate request) {
      // The label is passed to MutateAnimationTimeline, and the lambda edits the main sequence it
      // hands in.
      return MutateAnimationTimeline("调整动画时间", sequence => {
        dynamic effect = GetSequenceEffect(sequence, request.EffectIndex);
        dynamic timing = effect.Timing;
        timing.TriggerType = NormalizeTimelineTrigger(request.Trigger);
        // Delay bounds run from -60 to 600 seconds, while duration's lower bound of .01 keeps it
        // above zero.
        timing.TriggerDelayTime = ClampTimelineSeconds(request.Delay, -60, 600);
        timing.Duration = ClampTimelineSeconds(request.Duration, .01, 600);
      });
    }

    // 批量选择必须作为一个 PowerPoint 撤销记录提交，
    // 否则用户看到一次删除，实际却可能要按 Ctrl+Z 数十次才能恢复。
    public AnimationTimelineMutationResult DeleteAnimationTimelineEffects(AnimationTimelineEffectSelectionRequest request) {
      var result = new AnimationTimelineMutationResult();
      if (!Connect(false)) { result.Error = "未连接到当前 PowerPoint 演示文稿"; return result; }
      // Indices below 1 are dropped, repeats merged and the rest sorted high to low, so {2, 5, 2,
      // 0} becomes [5, 2]; deleting 5 before 2 keeps index 2 pointing at the same effect.
      var indices = (request?.EffectIndices ?? new List<int>())
        .Where(index => index > 0).Distinct().OrderByDescending(index => index).ToList();
      if (indices.Count == 0) { result.Error = "请先在时间轴中选择要删除的动画"; return result; }
      if (indices.Count > AnimationTimelineBatchSelectionLimit) {
        result.Error = $"一次最多删除 {AnimationTimelineBatchSelectionLimit} 个动画";
        return result;
      }
      try {
        dynamic slide = Application.ActiveWindow.View.Slide;
        dynamic sequence = slide.TimeLine.MainSequence;
        int count = Convert.ToInt32(sequence.Count, CultureInfo.InvariantCulture);
        // An index past the current count means the timeline changed since selection, so nothing
        // is deleted.
        if (indices.Any(index => index > count)) {
          result.Error = "部分动画已发生变化，请刷新时间轴后重试";
          return result;
        }
        // The undo entry is opened only after every check passes, just before the first deletion.
        TryStartTimelineUndoEntry();
        foreach (int index in indices) {
          dynamic effect = GetSequenceEffect(sequence, index);
          effect.Delete();
        }
        result.Success = true;
        result.State = GetAnimationTimeline();
      } catch (Exception ex) {
        // Success stays false here, and the PowerPoint exception text is appended to the message.
        result.Error = "删除所选动画失败：" + ex.Message;
      }
      return result;
    }
  }
}
