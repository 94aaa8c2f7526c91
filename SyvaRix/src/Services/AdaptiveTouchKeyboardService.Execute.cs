/*
 * Routes touch-page commands to PowerPoint and groups continuous gestures into single undo steps.
 * Execute handles the four end or cancel commands before connecting. Once connected, it expires a
 * stale gesture, handles begin commands, and closes any live gesture when a command outside the
 * continuous set arrives. A gesture opens an undo entry at its start, and changes inside it only
 * mark it changed. At the end, EndContinuousGestureCore starts a fresh entry only when something
 * changed, so the whole gesture undoes as one step. Colour commands require the colour workbench,
 * apply through _ppt and refresh the cached selected colour. EnsureColorData reloads the palette
 * only for a new presentation or a changed theme.
 */
using System.Drawing;

using SyvaRix.Models;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    /// <summary>
    /// Commands are compared ordinally, so case must match exactly. value and value2 carry numeric
    /// arguments such as indexes, steps or packed colours, and text carries a gesture key or typed
    /// input.
    /// </summary>
    public string Execute(string command, double value = 0, double value2 = 0, string text = "")
    {
        // End and cancel commands come before the connection check, so closing an interaction does
        // not depend on reaching PowerPoint.
        if (string.Equals(command, "gestureEnd", StringComparison.Ordinal))
        {
            return EndContinuousGesture(text);
        }
        if (string.Equals(command, "inputPointerEnd", StringComparison.Ordinal))
        {
            return EndInputPointerInteraction();
        }
        if (string.Equals(command, "ringEnd", StringComparison.Ordinal))
        {
            return EndRingInteraction();
        }
        if (string.Equals(command, "selectionBrowseCancel", StringComparison.Ordinal))
        {
            return EndSelectionBrowse(false, value);
        }

        // Without a connection, the gesture state is cleared without the closing undo checkpoint.
        if (!_ppt.Connect(false) || _ppt.Application is null)
        {
            ResetContinuousGesture();
            return "未连接到 PowerPoint";
        }

        try
        {
            // Called before the gesture checks below, so they see the state after any expiry.
            TryExpireContinuousGesture();
            if (string.Equals(command, "gestureBegin", StringComparison.Ordinal)) return BeginContinuousGesture(text);
            if (string.Equals(command, "inputPointerBegin", StringComparison.Ordinal)) return BeginInputPointerInteraction();
            if (string.Equals(command, "ringBegin", StringComparison.Ordinal)) return BeginRingInteraction();
            if (string.Equals(command, "selectionBrowseBegin", StringComparison.Ordinal)) return BeginSelectionBrowse();
            // A command outside ContinuousPropertyCommands, other than moveObject and
            // inputPointerMove, closes a live gesture first. This lets the gesture's changes form
            // one undo step before the new command runs.
            if (ContinuousGestureActive && !ContinuousPropertyCommands.Contains(command) && !string.Equals(command, "moveObject", StringComparison.Ordinal) &&
                !string.Equals(command, "inputPointerMove", StringComparison.Ordinal))
            {
                EndContinuousGestureCore();
            }
            else if (ContinuousGestureActive && ContinuousPropertyCommands.Contains(command))
            {
                // A continuous property command keeps the gesture alive by refreshing its activity
                // time.
                _continuousGestureLastActivityUtc = DateTime.UtcNow;
            }
            if (string.Equals(command, "moveBegin", StringComparison.Ordinal)) return BeginObjectMove();
            if (string.Equals(command, "moveObject", StringComparison.Ordinal)) return MoveObject(value, value2);
            if (string.Equals(command, "moveEnd", StringComparison.Ordinal)) return EndObjectMove();
            if (string.Equals(command, "selectionBrowse", StringComparison.Ordinal)) return BrowseSelection(value);
            if (string.Equals(command, "selectionBrowseCommit", StringComparison.Ordinal)) return EndSelectionBrowse(true, value);
            if (string.Equals(command, "inputPointerMove", StringComparison.Ordinal)) return MoveInputPointer(value, value2);
            if (string.Equals(command, "inputPointerClick", StringComparison.Ordinal)) return ClickInputPointer();
            if (string.Equals(command, "ringBy", StringComparison.Ordinal)) return ExecuteRingSteps(value);
            if (string.Equals(command, "zoomBy", StringComparison.Ordinal)) return ExecuteQuickZoomSteps(value);
            if (string.Equals(command, "inputText", StringComparison.Ordinal)) return InputText(text);
            if (string.Equals(command, "backspace", StringComparison.Ordinal)) return SendInputKey(VirtualKeyBackspace, "已发送退格");
            // The ring command takes a fresh state snapshot from CaptureState along with the step
            // value.
            if (string.Equals(command, "ring", StringComparison.Ordinal)) return ExecuteRing(CaptureState(), value);

            // Names not listed fall through to a not-supported message. undo reports success only
            // when ExecuteUndoSteps undid at least one step. The four layer commands use
            // ExecuteContinuousSimple, while the align and distribute commands use ExecuteSimple.
            return command switch
            {
                "zoomOut" => ExecuteQuickZoom(-1),
                "zoomIn" => ExecuteQuickZoom(1),
                "previous" => MovePage(-1),
                "next" => MovePage(1),
                "startShow" => StartShow(),
                "exitShow" => ExitShow(),
                "blackScreen" => ToggleBlackScreen(),
                "laser" => ActivateLaserPointer(),
                "laserOff" => ActivatePresentationPointer(),
                "undo" => _ppt.ExecuteUndoSteps(1) > 0 ? "已撤销" : "没有可撤销的操作",
                "redo" => Redo(),
                "duplicate" => ExecuteSimple(_ppt.DuplicateInPlace, "已原位复制"),
                "bringFront" => ExecuteContinuousSimple(_ppt.LayerToFront, "已置于顶层"),
                "sendBack" => ExecuteContinuousSimple(_ppt.LayerToBack, "已置于底层"),
                "layerForward" => ExecuteContinuousSimple(_ppt.LayerBringForward, "已上移一层"),
                "layerBackward" => ExecuteContinuousSimple(_ppt.LayerSendBackward, "已下移一层"),
                "objectAlignLeft" => ExecuteSimple(_ppt.AlignLeft, "已左对齐"),
                "objectAlignCenterH" => ExecuteSimple(_ppt.AlignCenterH, "已水平居中"),
                "objectAlignRight" => ExecuteSimple(_ppt.AlignRight, "已右对齐"),
                "objectAlignTop" => ExecuteSimple(_ppt.AlignTop, "已顶对齐"),
                "objectAlignCenterV" => ExecuteSimple(_ppt.AlignCenterV, "已垂直居中"),
                "objectAlignBottom" => ExecuteSimple(_ppt.AlignBottom, "已底对齐"),
                "objectDistributeH" => ExecuteSimple(_ppt.DistributeHorizontal, "已横向分布"),
                "objectDistributeV" => ExecuteSimple(_ppt.DistributeVertical, "已纵向分布"),
                "delete" => DeleteSelection(),
                "bold" => ToggleBold(),
                "alignLeft" => SetTextAlignment(1, "已左对齐"),
                "alignCenter" => SetTextAlignment(2, "已居中"),
                "alignRight" => SetTextAlignment(3, "已右对齐"),
                "alignJustify" => SetTextAlignment(4, "已两端对齐"),
                "enter" => SendInputKey(VirtualKeyEnter, "已发送回车"),
                "colorRefresh" => RefreshColorData(),
                "applyColor" => ApplyPackedColor(value),
                "applyThemeColor" => ApplyThemeColor(value),
                "applyThemeColorCycle" => ApplyThemeColorCycle(value),
                "applyThemeColorTone" => ApplyThemeColorTone(value, value2),
                "setFillColor" => SetFillColor(value),
                "setFillTransparency" => SetFillTransparency(value),
                "setFillType" => SetFillType(value),
                "setGradientAngle" => SetGradientAngle(value),
                "gradientStopTransparency" => SetGradientStopTransparency(value, value2, false),
                "gradientReverse" => ReverseGradient(false),
                "textGradientStopTransparency" => SetGradientStopTransparency(value, value2, true),
                "textGradientReverse" => ReverseGradient(true),
                "gradientStopMove" => UpdateGradientStopPosition(value, value2),
                "gradientStopColor" => UpdateGradientStopColor(value, value2),
                "gradientAdd" => AddGradientStop(value, value2),
                "gradientDelete" => DeleteGradientStop(value),
                "setLineEnabled" => SetLineEnabled(value),
                "setLineColor" => SetLineColor(value),
                "setLineTransparency" => SetLineTransparency(value),
                "setLineWeight" => SetLineWeight(value),
                "setLineDashStyle" => SetLineDashStyle(value),
                "setLineBeginArrowheadStyle" => SetLineArrowheadStyle(value, true),
                "setLineEndArrowheadStyle" => SetLineArrowheadStyle(value, false),
                "setShadowEnabled" => SetShadowEnabled(value),
                "setShadowColor" => SetShadowColor(value),
                "setShadowTransparency" => SetShadowNumber(value, "transparency"),
                "setShadowSize" => SetShadowNumber(value, "size"),
                "setShadowBlur" => SetShadowNumber(value, "blur"),
                "setShadowAngle" => SetShadowVector(value, null),
                "setShadowDistance" => SetShadowVector(null, value),
                "setTextColor" => SetTextColor(value),
                "setTextFillColor" => SetTextColor(value),
                "setTextFillType" => SetTextFillType(value),
                "setTextGradientAngle" => SetTextGradientAngle(value),
                "textGradientStopMove" => UpdateTextGradientStopPosition(value, value2),
                "textGradientStopColor" => UpdateTextGradientStopColor(value, value2),
                "textGradientAdd" => AddTextGradientStop(value, value2),
                "textGradientDelete" => DeleteTextGradientStop(value),
                "setFontSize" => SetFontSize(value),
                "setLineSpacing" => SetParagraphNumber(value, "lineSpacing"),
                "setCharacterSpacing" => SetParagraphNumber(value, "characterSpacing"),
                "setSpaceBefore" => SetParagraphNumber(value, "spaceBefore"),
                "setSpaceAfter" => SetParagraphNumber(value, "spaceAfter"),
                "pen" => ActivatePresentationInk("^p", "画笔已开启"),
                "highlighter" => ActivatePresentationInk("^i", "荧光笔已开启"),
                "pointerLeft" => ActivatePresentationInk("{ENTER}", "已发送左键"),
                "pointerRight" => ActivatePresentationInk("+{F10}", "已发送右键"),
                _ => "暂不支持这个操作"
            };
        }
        catch
        {
            // COM can be briefly busy while PowerPoint opens a dialog; preserve
            // whatever one complete gesture already committed.
            EndContinuousGestureCore();
            // Any COM failure ends the live gesture and returns a busy message instead of throwing
            // to the page.
            return "PowerPoint 正忙，请关闭弹窗后重试";
        }
    }

    /// <summary>
    /// Starts or refreshes the gesture named by key, returning an empty string in every branch
    /// after validation.
    /// </summary>
    private string BeginContinuousGesture(string key)
    {
        if (!IsValidGestureKey(key)) return "手势标识无效";
        if (ContinuousGestureActive)
        {
            // Distinguish a transport reconnect/heartbeat for the existing
            // gesture from a malformed new begin. The latter closes the live
            // gesture defensively; the former must remain intact.
            if (string.Equals(_continuousGestureKey, key, StringComparison.Ordinal))
            {
                // With the same key, only the activity time moves; the undo boundary and changed
                // flag stay as they are.
                _continuousGestureLastActivityUtc = DateTime.UtcNow;
                return string.Empty;
            }
            // A different key closes the live gesture, with its checkpoint, before the new one
            // starts.
            EndContinuousGestureCore();
        }
        _continuousGestureKey = key;
        _continuousGestureLastActivityUtc = DateTime.UtcNow;
        // The undo boundary counts as started only when StartNewUndoEntry returns true. zoomBy
        // never opens one, so it never adds a closing checkpoint either.
        _continuousGestureUndoBoundaryStarted = !string.Equals(key, "zoomBy", StringComparison.Ordinal) && _ppt.StartNewUndoEntry();
        _continuousGestureChanged = false;
        return string.Empty;
    }

    /// <summary>
    /// Only ends the gesture matching key. An empty key ends whatever is live, and a mismatched key
    /// is ignored so a late end from an older gesture can't close a newer one.
    /// </summary>
    private string EndContinuousGesture(string key)
    {
        if (!ContinuousGestureActive) return string.Empty;
        if (!string.IsNullOrEmpty(key) && !string.Equals(_continuousGestureKey, key, StringComparison.Ordinal)) return string.Empty;
        EndContinuousGestureCore();
        return string.Empty;
    }

    /// <summary>
    /// Called before each change. Outside a gesture, every change gets its own undo entry. Inside
    /// one, no entry is started and the gesture is marked changed and kept alive, so the change
    /// folds into the gesture's undo step.
    /// </summary>
    private void StartUndoEntryForContinuousChange()
    {
        TryExpireContinuousGesture();
        if (!ContinuousGestureActive) { _ppt.StartNewUndoEntry(); return; }
        _continuousGestureLastActivityUtc = DateTime.UtcNow;
        _continuousGestureChanged = true;
    }

    private void EndContinuousGestureCore()
    {
        // The flags are read before ResetContinuousGesture clears them; the checkpoint then
        // separates the gesture's changes from whatever follows.
        bool shouldCheckpoint = _continuousGestureUndoBoundaryStarted && _continuousGestureChanged;
        ResetContinuousGesture();
        if (shouldCheckpoint) _ppt.StartNewUndoEntry();
    }

    /// <summary>
    /// Clears the key, flags and activity time without touching PowerPoint's undo history.
    /// </summary>
    private void ResetContinuousGesture()
    {
        _continuousGestureKey = string.Empty;
        _continuousGestureLastActivityUtc = DateTime.MinValue;
        _continuousGestureUndoBoundaryStarted = false;
        _continuousGestureChanged = false;
    }

    /// <summary>
    /// Rebuilds the palette cache. EnsureColorData passes the theme it already probed and the
    /// presentation, so the theme is read only once; with no arguments, both come from _ppt.
    /// </summary>
    private string RefreshColorData(Dictionary<int, int>? resolvedTheme = null, object? activePresentation = null)
    {
        if (!_colorWheelEnabledProvider())
        {
            return "颜色工作台未启用";
        }
        Dictionary<int, int> theme = resolvedTheme ?? _ppt.GetThemeColors();
        // Each catalog slot takes the presentation's colour when the theme has that index, and the
        // catalog default otherwise.
        _themeColors = ColorWorkbenchThemeCatalog.Slots.Select(item =>
            new AdaptiveTouchThemeColor(item.Index, item.Key, item.Label,
                theme.TryGetValue(item.Index, out int color) ? OfficeRgbToHex(color) : item.DefaultHex)).ToArray();
        // Passes 48 to GetPresentationUsedColors and turns each result into a hex string.
        _usedColors = _ppt.GetPresentationUsedColors(48).Select(OfficeRgbToHex).ToArray();
        int? selectedColor = _ppt.ReadSelectedObjectColor();
        // If no selected colour can be read, the previous _selectedColorHex stays.
        if (selectedColor.HasValue) _selectedColorHex = OfficeRgbToHex(selectedColor.Value);
        // The stored fingerprint and presentation key let EnsureColorData skip later refreshes
        // when nothing has changed.
        _themeColorFingerprint = BuildThemeColorFingerprint(theme);
        _colorDataPresentationKey = activePresentation is not null ?
            GetPresentationColorKey(activePresentation) :
            TryGetActivePresentationColorKey();
        _lastThemeProbeTick = Environment.TickCount64;
        Interlocked.Increment(ref _revision);
        return $"颜色已同步 · 主题色 {_themeColors.Count} · 已用颜色 {_usedColors.Count}";
    }

    /// <summary>
    /// value is a packed 0xRRGGBB integer: 16744448 is 0xFF8000, giving R 255, G 128, B 0 and the
    /// hex #FF8000. It is rounded and clamped, so negatives become black and anything above
    /// 0xFFFFFF becomes white.
    /// </summary>
    private string ApplyPackedColor(double value)
    {
        if (!_colorWheelEnabledProvider())
        {
            return "颜色工作台未启用";
        }
        int safe = Math.Clamp((int)Math.Round(value), 0, 0xFFFFFF);
        var color = Color.FromArgb((safe >> 16) & 255, (safe >> 8) & 255, safe & 255);
        // Repeated applications within a gesture share one undo step.
        StartUndoEntryForContinuousChange();
        ThemeFillResult result = _ppt.ApplyRgbColorToSelection(color, 1f, true);
        // No selection and a selection that took no colour get different messages; the cached hex
        // changes only after a successful update.
        if (result.SelectedObjects == 0) return "请先选择对象或文本";
        if (result.UpdatedObjects == 0) return "当前选择不支持改色";
        _selectedColorHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        return "已应用 " + _selectedColorHex;
    }

    private string ApplyThemeColor(double value)
    {
        if (!_colorWheelEnabledProvider())
        {
            return "颜色工作台未启用";
        }
        // Slot numbers are rounded and clamped to 1..12, so 0 applies slot 1 and 13.4 applies slot
        // 12.
        int index = Math.Clamp((int)Math.Round(value), 1, 12);
        ColorWorkbenchThemeSlot? slot = ColorWorkbenchThemeCatalog.Slots.FirstOrDefault(item => item.Index == index);
        if (slot == null)
        {
            return "主题色无效";
        }
        // Each theme colour tap starts its own undo entry instead of joining a gesture.
        _ppt.StartNewUndoEntry();
        ThemeFillResult result = _ppt.ApplyThemeFillToSelection(slot.Key, false, true);
        if (result.SelectedObjects == 0) return "请先选择对象或文本";
        if (result.UpdatedObjects == 0) return "当前选择不支持改色";
        // The cached hex comes from the palette cache, so it stays unchanged if RefreshColorData
        // has not filled that slot yet.
        AdaptiveTouchThemeColor? appliedTheme = _themeColors.FirstOrDefault(item => item.Index == index);
        if (appliedTheme is not null) _selectedColorHex = appliedTheme.Hex;
        return $"已应用{slot.Label}";
    }

    private string ApplyThemeColorCycle(double value)
    {
        if (!_colorWheelEnabledProvider())
        {
            return "颜色工作台未启用";
        }
        int index = Math.Clamp((int)Math.Round(value), 1, 12);
        ColorWorkbenchThemeSlot? slot = ColorWorkbenchThemeCatalog.Slots.FirstOrDefault(item => item.Index == index);
        if (slot == null)
        {
            return "主题色无效";
        }
        _ppt.StartNewUndoEntry();
        // This call differs from ApplyThemeColor's only in the second argument. The resulting
        // colour is read back from the selection rather than taken from the cache.
        ThemeFillResult result = _ppt.ApplyThemeFillToSelection(slot.Key, true, true);
        if (result.SelectedObjects == 0) return "请先选择对象或文本";
        if (result.UpdatedObjects == 0) return "当前选择不支持改色";
        int? applied = _ppt.ReadSelectedObjectColor();
        if (applied.HasValue) _selectedColorHex = OfficeRgbToHex(applied.Value);
        Interlocked.Increment(ref _revision);
        return $"已循环 {slot.Label} 明暗";
    }

    private string ApplyThemeColorTone(double value, double toneValue)
    {
        if (!_colorWheelEnabledProvider())
        {
            return "颜色工作台未启用";
        }
        int index = Math.Clamp((int)Math.Round(value), 1, 12);
        // Tone is rounded and clamped to the indexes of ToneBrightness, which are 0..5 for its six
        // entries.
        int tone = Math.Clamp((int)Math.Round(toneValue), 0, ColorWorkbenchThemeCatalog.ToneBrightness.Length - 1);
        ColorWorkbenchThemeSlot? slot = ColorWorkbenchThemeCatalog.Slots.FirstOrDefault(item => item.Index == index);
        if (slot == null)
        {
            return "主题色无效";
        }
        // Unlike the plain theme tap, tone changes join a live gesture's undo step.
        StartUndoEntryForContinuousChange();
        ThemeFillResult result = _ppt.ApplyThemeFillToneToSelection(slot.Key, ColorWorkbenchThemeCatalog.ToneBrightness[tone], true);
        if (result.SelectedObjects == 0) return "请先选择对象或文本";
        if (result.UpdatedObjects == 0) return "当前选择不支持改色";
        int? applied = _ppt.ReadSelectedObjectColor();
        if (applied.HasValue) _selectedColorHex = OfficeRgbToHex(applied.Value);
        Interlocked.Increment(ref _revision);
        return $"已应用{slot.Label} · 明暗 {tone + 1}";
    }

    /// <summary>
    /// Called with the active presentation to keep the palette current at low cost; any failure
    /// leaves the last palette in place.
    /// </summary>
    private void EnsureColorData(object? activePresentation)
    {
        if (!_colorWheelEnabledProvider())
        {
            return;
        }
        try
        {
            string presentationKey = GetPresentationColorKey(activePresentation);
            // Presentation keys compare case-insensitively.
            bool presentationChanged = !string.Equals(presentationKey, _colorDataPresentationKey, StringComparison.OrdinalIgnoreCase);
            long now = Environment.TickCount64;
            // Returns early when the presentation is the same, the palette is filled and under 900
            // ms have passed since the last probe. TickCount64 is monotonic, so wall-clock changes
            // don't affect this.
            if (!presentationChanged && _themeColors.Count > 0 && now - _lastThemeProbeTick < 900L) return;
            // One bounded slot-index probe, never presentation-wide shape rescans,
            // detects internal theme recolors.
            Dictionary<int, int> theme = _ppt.GetThemeColors();
            string freshFingerprint = BuildThemeColorFingerprint(theme);
            // The 900 ms window restarts with every probe, even when no refresh follows.
            _lastThemeProbeTick = now;
            // With the same presentation, a filled palette and an identical fingerprint, the
            // cached palette is still current.
            if (!presentationChanged && _themeColors.Count > 0 && string.Equals(freshFingerprint, _themeColorFingerprint, StringComparison.Ordinal)) return;
            RefreshColorData(theme, activePresentation);
        }
        catch
        {
            // Palette data is best-effort; a transient PowerPoint COM error leaves
            // the last known "used" colors in place without blocking user input.
        }
    }

    /// <summary>
    /// Joins slot:colour pairs in catalog order, with missing slots as -1. A theme with only slot 1
    /// at 0 gives 1:0;2:-1;...;12:-1, so any changed or missing slot changes the string.
    /// </summary>
    private static string BuildThemeColorFingerprint(IReadOnlyDictionary<int, int> theme) =>
        string.Join(";", ColorWorkbenchThemeCatalog.Slots.Select(item =>
            $"{item.Index}:{(theme.TryGetValue(item.Index, out int color) ? color : -1)}"));

    /// <summary>
    /// Returns an empty string when there is no application or the COM call throws.
    /// </summary>
    private string TryGetActivePresentationColorKey()
    {
        try
        {
            return _ppt.Application is null ? string.Empty : GetPresentationColorKey(_ppt.Application.ActivePresentation);
        }
        catch
        {
            return string.Empty;
        }
    }
}
