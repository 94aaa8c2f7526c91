/*
 * Maintains the cached selection-pane items and the selection-browse flow, and ends object-move
 * sessions. CaptureSelectionItems reuses cached items for the same presentation and slide for up
 * to 800 ms after a full read. BeginSelectionBrowse, BrowseSelection and EndSelectionBrowse select
 * shapes by id through _ppt. The shared fields are _selectionItems, _selectionItemsRevision,
 * _activeSelectionShapeId, _selectionBrowseActive and _revision.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private void CaptureSelectionItems(string presentationScope, int slideIndex)
    {
        // The active id is reset first, so a failure or a multi-shape selection leaves it at 0.
        _activeSelectionShapeId = 0;
        try
        {
            var now = Environment.TickCount64;
            var tokenPrefix = BuildSelectionScopeToken(presentationScope) + ":" + slideIndex.ToString(CultureInfo.InvariantCulture) + ":";
            // A cache hit needs items, a revision starting with the scope and slide prefix, and a
            // full read less than 800 ms ago. For example, with a read at tick 10000, a call at
            // 10500 hits the cache and a call at 10900 reads the pane again. A hit does not renew
            // the tick.
            if (_selectionItems.Count > 0 &&
                _selectionItemsRevision.StartsWith(tokenPrefix, StringComparison.Ordinal) &&
                now - _lastSelectionItemsProbeTick < 800)
            {
                // On a cache hit, only the active id is refreshed, and only from a selection
                // holding exactly one shape.
                dynamic selection = _ppt.Application.ActiveWindow.Selection;
                if (Convert.ToInt32(selection.Type) == SelectionShapes)
                {
                    dynamic shapeRange = selection.ShapeRange;
                    if (Convert.ToInt32(shapeRange.Count) == 1)
                    {
                        _activeSelectionShapeId = Convert.ToInt32(shapeRange.Item(1).Id);
                    }
                }
                return;
            }

            var pane = _ppt.GetAdaptiveTouchSelectionPane();
            // On a pane failure, the list and revision are cleared so the next call reads the pane
            // again.
            if (!pane.Success)
            {
                _selectionItems = Array.Empty<AdaptiveTouchSelectionItem>();
                _selectionItemsRevision = string.Empty;
                _selectionItemsTruncated = false;
                return;
            }

            _selectionItems = pane.Items.Select(item => new AdaptiveTouchSelectionItem(
                item.ShapeId,
                item.Name,
                item.ShapeTypeName,
                item.ZOrderPosition,
                item.Selected)).ToArray();
            _activeSelectionShapeId = pane.Items.FirstOrDefault(item => item.Selected)?.ShapeId ?? 0;
            _selectionItemsTruncated = pane.Truncated;
            // Storing the prefix here is what lets the next call's StartsWith check match.
            _selectionItemsRevision = tokenPrefix + pane.Revision;
            _lastSelectionItemsProbeTick = now;
        }
        catch
        {
            // A COM error empties the list, and the active id keeps whatever value was reached
            // before the failure.
            _selectionItems = Array.Empty<AdaptiveTouchSelectionItem>();
            _selectionItemsRevision = string.Empty;
            _selectionItemsTruncated = false;
        }
    }

    private string BeginSelectionBrowse()
    {
        // Any pending object-move session is dropped when browsing starts.
        _objectMoveSession = null;
        _selectionBrowseActive = true;
        _transientInteractionLastActivityUtc = DateTime.UtcNow;
        _ppt.EnsureNativeSelectionPane();
        return "已联动 PowerPoint 选择窗格";
    }

    private string BrowseSelection(double value)
    {
        if (!_selectionBrowseActive) return "请重新打开对象选择条";
        _transientInteractionLastActivityUtc = DateTime.UtcNow;
        // The value is rounded and raised to at least 1, so 0.2 selects id 1.
        var id = Convert.ToInt32(Math.Clamp(Math.Round(value), 1, int.MaxValue));
        if (!_ppt.SelectAdaptiveTouchShape(id)) return "未找到对应对象";
        _activeSelectionShapeId = id;
        Interlocked.Increment(ref _revision);
        return "";
    }

    private string EndSelectionBrowse(bool commit, double value)
    {
        var id = Convert.ToInt32(Math.Clamp(Math.Round(value), 0, int.MaxValue));
        // When cancelling, or when the id is 0 or less, the method counts as restored without
        // selecting anything. Only a commit with a positive id can fail.
        var restored = !commit || id <= 0 || _ppt.SelectAdaptiveTouchShape(id);
        _selectionBrowseActive = false;
        // MinValue marks the browse activity timestamp as over.
        _transientInteractionLastActivityUtc = DateTime.MinValue;
        Interlocked.Increment(ref _revision);
        if (!restored) return "未找到对应对象";
        return commit ? "已选择对象，菜单已实时更新" : "已退出对象选择";
    }

    private string EndObjectMove()
    {
        // Without a session, the method only reports that the gesture has ended and creates no
        // undo entry.
        if (_objectMoveSession is null)
        {
            return "移动手势已结束";
        }

        _objectMoveSession = null;
        // A new undo entry is opened after the move, so later edits begin their own entry.
        _ppt.StartNewUndoEntry();
        Interlocked.Increment(ref _revision);
        return "对象移动已完成";
    }
}
