/*
 * Lays out and restacks the shapes returned by GetSelectedShapes through late-bound COM calls. The
 * two distribute methods move shapes along one axis, and the four layer methods send one ZOrder
 * command to each selected shape in turn. A failure on a single shape is swallowed so the others
 * still move.
 */
using System.Linq;

namespace SyvaRix.Services;

/// <summary>
/// PowerPoint 增强：仿 OfficePLUS 的对齐 / 等距分布 / 层叠排序 三大功能。
/// 以 COM IDispatch 动态操作当前活动演示文稿的选中形状（位置/尺寸/ZOrder）。
/// </summary>
public sealed partial class PowerPointService
{
    /// <summary>水平等距分布：参考形状首尾位置，中间形状在 X 方向等幅分布。</summary>
    public void DistributeHorizontal()
    {
        var sel = GetSelectedShapes();
        // With fewer than three shapes there is no middle shape to move.
        if (sel.Count < 3) return;
        var ordered = sel.OrderBy(s => (double)s.Left).ToList();
        double first = ordered.First().Left, last = ordered.Last().Left + ordered.Last().Width;
        double totalWidth = ordered.Sum(s => (double)s.Width);
        // The outer edges stay fixed and the free space is split into Count - 1 equal gaps.
        // Example: Lefts 0, 50 and 100 with widths 10, 20 and 10 give first 0, last 110, total 40
        // and step 35, so the shapes land at 0, 45 and 100. A negative step spreads overlapping
        // shapes evenly.
        double step = (last - first - totalWidth) / (ordered.Count - 1);
        double cur = first;
        foreach (var sp in ordered)
        {
            try { sp.Left = cur; cur += (double)sp.Width + step; } catch { }
        }
    }

    /// <summary>垂直等距分布：参考形状上下边位置，中间形状在 Y 方向等幅分布。</summary>
    public void DistributeVertical()
    {
        var sel = GetSelectedShapes();
        if (sel.Count < 3) return;
        var ordered = sel.OrderBy(s => (double)s.Top).ToList();
        double first = ordered.First().Top, last = ordered.Last().Top + ordered.Last().Height;
        double totalHeight = ordered.Sum(s => (double)s.Height);
        double step = (last - first - totalHeight) / (ordered.Count - 1);
        double cur = first;
        foreach (var sp in ordered)
        {
            try { sp.Top = cur; cur += (double)sp.Height + step; } catch { }
        }
    }

    public void LayerToFront() => ZOrder(msoBringToFront);
    public void LayerToBack() => ZOrder(msoSendToBack);
    public void LayerBringForward() => ZOrder(msoBringForward);
    public void LayerSendBackward() => ZOrder(msoSendBackward);

    private void ZOrder(int cmd)
    {
        foreach (var sp in GetSelectedShapes())
        {
            try { sp.ZOrder(cmd); } catch { }
        }
    }
}
