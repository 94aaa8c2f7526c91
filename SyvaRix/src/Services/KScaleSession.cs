/*
 * Records the selected PowerPoint shapes as snapshots and resizes them as a group by a percent of
 * their captured size, keeping each shape's center fixed and scaling its recorded font sizes with
 * it. CaptureSelection resets all state and must run first, since Active gates every other change.
 * The _isScaling flag turns away calls made while a pass is running and is cleared in a finally
 * block. Text spacing steps keep a running offset per mode, added to each snapshot's captured
 * value, so repeated steps never compound. A failure on one shape is swallowed so the remaining
 * shapes still change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    private const int msoFalse = 0;
    /// <summary>
    /// Office tri-state values use -1 for true, not 1.
    /// </summary>
    private const int msoTrue = -1;
    private const int msoGroup = 6;
    private const int msoShapeRoundedRectangle = 5;
    private const int msoThemeAccent1 = 5;
    /// <summary>
    /// Amount one StepTextSpacing call moves the offset for its mode.
    /// </summary>
    private const double CharacterSpacingStep = 0.5;
    private const double ParagraphSpacingStep = 2.0;
    private const double LineSpacingMultipleStep = 0.1;
    private const double RoundedCornerStep = 0.025;
    private const double LineWeightStep = 0.25;
    private const double DefaultLineWeight = 1.0;
    private const double FontSizeStep = 1.0;

    private readonly PowerPointService _ppt;
    private readonly List<ShapeSnapshot> _snapshots = new();
    private string _selectionKey = string.Empty;
    private bool _isScaling;
    /// <summary>
    /// Offsets are relative to captured values and change only when a step reaches at least one
    /// shape.
    /// </summary>
    private double _characterSpacingOffset;
    private double _lineSpacingOffset;
    private double _paragraphAfterOffset;
    private double _roundedCornerOffset;
    private double _fontSizeOffset;

    public int Percent { get; private set; } = 100;
    public bool Active => _snapshots.Count > 0;
    public bool IsScaling => _isScaling;
    public int SnapshotCount => _snapshots.Count;
    public bool CanAdjustTextSpacing => _snapshots.Count > 0 && _snapshots.All(s => s.IsTextBox);
    public bool CanAdjustTextFontSize => _snapshots.Count > 0 && _snapshots.All(s => s.UseTextOnlyScaling);
    public bool CanAdjustRoundedRectangles => _snapshots.Count > 0 && _snapshots.All(s => s.IsRoundedRectangle);

    public KScaleSession(PowerPointService ppt)
    {
        _ppt = ppt;
    }

    /// <summary>
    /// State is reset before the selection is checked, so an empty or unreadable selection leaves
    /// the session inactive. Shapes whose snapshot throws are skipped, and the result is true only
    /// if at least one was recorded.
    /// </summary>
    public bool CaptureSelection()
    {
        var shapes = _ppt.GetSelectedShapes();
        _snapshots.Clear();
        _selectionKey = string.Empty;
        Percent = 100;
        ResetTextSpacingOffsets();
        _roundedCornerOffset = 0;
        _fontSizeOffset = 0;

        if (shapes.Count == 0) return false;

        foreach (dynamic shape in shapes)
        {
            try
            {
                _snapshots.Add(ShapeSnapshot.FromShape(shape));
            }
            catch
            {
            }
        }

        if (_snapshots.Count == 0) return false;
        // The key is built from the whole selection, including shapes whose snapshot failed.
        _selectionKey = BuildSelectionKey(shapes);
        return true;
    }

    /// <summary>
    /// An inactive session never matches, even against an empty selection.
    /// </summary>
    public bool CapturedSelectionMatchesCurrentSelection()
    {
        if (!Active) return false;
        return string.Equals(_selectionKey, BuildSelectionKey(_ppt.GetSelectedShapes()), StringComparison.Ordinal);
    }

    public void Clear()
    {
        _snapshots.Clear();
        _selectionKey = string.Empty;
        Percent = 100;
        _isScaling = false;
        ResetTextSpacingOffsets();
        _roundedCornerOffset = 0;
        _fontSizeOffset = 0;
    }

    /// <summary>
    /// Sizes derive from the snapshots, so 100 puts back the captured size and font sizes.
    /// </summary>
    public void Restore()
    {
        ApplyPercent(100);
    }

    public void Step(int direction, int percentStep = 1)
    {
        if (!Active || _isScaling) return;
        var step = Math.Max(1, Math.Abs(percentStep));
        // Only the sign of direction counts. For example, Percent 100, direction -3 and step 5
        // give 95. At 1000 a further up step clamps to 1000, equals Percent and does nothing.
        var target = Math.Clamp(Percent + (Math.Sign(direction) * step), 1, 1000);
        if (target == Percent) return;
        ApplyPercent(target);
    }

    public void ApplyPercent(int percent)
    {
        if (!Active || _isScaling) return;

        _isScaling = true;
        try
        {
            // The factor applies to the captured size, not the current one, so 150 always means
            // 1.5 times the original size.
            var factor = percent / 100.0;
            foreach (var snap in _snapshots)
            {
                try
                {
                    // The center comes from captured geometry. Left 50 and width 100 give center
                    // 100, and at 50% the new width 50 gives left 75.
                    var centerX = snap.Left + snap.Width / 2.0;
                    var centerY = snap.Top + snap.Height / 2.0;
                    var newWidth = Math.Max(0.1, snap.Width * factor);
                    var newHeight = Math.Max(0.1, snap.Height * factor);
                    snap.Shape.Width = newWidth;
                    snap.Shape.Height = newHeight;
                    // Centering uses the size the shape reports after the write, not the requested
                    // value.
                    double actualWidth = Convert.ToDouble(snap.Shape.Width);
                    double actualHeight = Convert.ToDouble(snap.Shape.Height);
                    snap.Shape.Left = centerX - actualWidth / 2.0;
                    snap.Shape.Top = centerY - actualHeight / 2.0;

                    foreach (var target in snap.TextScaleTargets)
                        ApplyFontSize(target.Shape, Math.Max(1.0, target.FontSize * factor));

                    if (snap.Adjustment1.HasValue)
                    {
                        try
                        {
                            var adj = snap.Shape.Adjustments;
                            // Writes back the captured first adjustment after the resize. The
                            // Adjustments collection is one-based.
                            adj[1] = snap.Adjustment1.Value;
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Percent is updated even when some shapes failed to resize.
            Percent = percent;
        }
        finally
        {
            _isScaling = false;
        }
    }

    /// <summary>
    /// Runs only when every snapshot is a text box. It returns NotApplied otherwise.
    /// </summary>
    public TextSpacingAdjustmentResult StepTextSpacing(TextSpacingMode mode, int direction)
    {
        if (!Active || _isScaling || !CanAdjustTextSpacing)
            return TextSpacingAdjustmentResult.NotApplied(mode, SnapshotCount);

        _isScaling = true;
        try
        {
            var sign = Math.Sign(direction);
            // A zero direction leaves without changes, and the finally block still clears the
            // flag.
            if (sign == 0) return TextSpacingAdjustmentResult.NotApplied(mode, SnapshotCount);
            var step = mode switch
            {
                TextSpacingMode.Character => CharacterSpacingStep,
                TextSpacingMode.Line => LineSpacingMultipleStep,
                _ => ParagraphSpacingStep,
            };
            // A mode outside the three known ones yields offset 0.
            var nextOffset = mode switch
            {
                TextSpacingMode.Character => _characterSpacingOffset + sign * step,
                TextSpacingMode.Line => _lineSpacingOffset + sign * step,
                TextSpacingMode.ParagraphAfter => _paragraphAfterOffset + sign * step,
                _ => 0,
            };

            var appliedCount = 0;
            var appliedTotal = 0.0;
            foreach (var snap in _snapshots)
            {
                try
                {
                    // For example, a captured character spacing of 1 plus an offset of 1.5 gives
                    // 2.5, kept within -20 to 100.
                    var target = mode switch
                    {
                        TextSpacingMode.Character => Clamp(snap.CharacterSpacing + nextOffset, -20, 100),
                        TextSpacingMode.Line => Clamp(snap.LineSpacingMultiple + nextOffset, 0.5, 4.0),
                        TextSpacingMode.ParagraphAfter => Clamp(snap.ParagraphAfterSpacing + nextOffset, 0, 400),
                        _ => 0,
                    };
                    if (ApplyTextSpacing(snap.Shape, mode, target)) { appliedCount++; appliedTotal += target; }
                }
                catch (Exception)
                {
                }
            }

            // Keeping the old offset when nothing applied stops a failed step from moving later
            // targets.
            if (appliedCount == 0) return TextSpacingAdjustmentResult.NotApplied(mode, SnapshotCount);
            switch (mode)
            {
                case TextSpacingMode.Character: _characterSpacingOffset = nextOffset; break;
                case TextSpacingMode.Line: _lineSpacingOffset = nextOffset; break;
                case TextSpacingMode.ParagraphAfter: _paragraphAfterOffset = nextOffset; break;
            }
            // Reports the mean target over the shapes that accepted it.
            return TextSpacingAdjustmentResult.Applied(mode, appliedCount, appliedTotal / appliedCount);
        }
        finally
        {
            _isScaling = false;
        }
    }
}
