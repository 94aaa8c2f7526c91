/*
 * Holds the data shapes for generation jobs and their tracked tasks, a soft-palette tray menu
 * renderer, and two UI workflows. The first workflow is a background version-update check that
 * posts its result to the UI and then releases its running flag. The second is a one-image
 * background-removal run whose cutout is imported into the image-effects surface. The update check
 * and the cutout run share the `_isExiting`/`_isPaused` state and the pause cancellation token.
 * Both runs call `SendUiState` or post UI work only after their guards pass.
 */
using System.Text.Json;
using SyvaRix.Services;
using SyvaRix.Utilities;

namespace SyvaRix;

public sealed partial class MainForm : DisplayAwareForm
{
    private sealed record DreaminaGenerationJob(
        string TaskId,
        DreaminaSubmitRequest Request,
        PptPicturePlacement Placement);

    /// <summary>
    /// Phase starts as "queued". Only Phase, Status, ResultImage and ResultImages have setters, so
    /// every other field is fixed once the entry is created.
    /// </summary>
    private sealed class DreaminaTaskEntry
    {
        public string Id { get; init; } = string.Empty;

        public string Title { get; init; } = string.Empty;

        public string Prompt { get; init; } = string.Empty;

        public string Mode { get; init; } = string.Empty;

        public string Phase { get; set; } = "queued";

        public string Status { get; set; } = string.Empty;

        public string SourceLabel { get; init; } = string.Empty;

        public string Ratio { get; init; } = string.Empty;

        public string Model { get; init; } = string.Empty;

        public string Resolution { get; init; } = string.Empty;

        public string ResultImage { get; set; } = string.Empty;

        public IReadOnlyList<string> ResultImages { get; set; } = [];

        public int SourceCount { get; init; }

        public int GenerateNum { get; init; }

        public DateTime CreatedAtUtc { get; init; }
    }

    /// <summary>
    /// Works with SoftTrayColorTable: the table supplies the colors for the base drawing, and these
    /// overrides repaint the background, border, hover fill, text color and separators.
    /// </summary>
    private sealed class SoftTrayRenderer : ToolStripProfessionalRenderer
    {
        public SoftTrayRenderer()
            : base(new SoftTrayColorTable())
        {
            RoundedEdges = true;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(SoftUiPalette.Background);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // A strip under 2 px would give a zero-size rectangle after the minus-one below, so no
            // border is drawn.
            if (e.ToolStrip.Width < 2 || e.ToolStrip.Height < 2)
                return;

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Width - 1 and Height - 1 keep the right and bottom pen stroke inside the strip. The
            // corner radius is 8.
            using var path = RoundedRect(new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1), 8);
            using var pen = new Pen(SoftUiPalette.Line);
            e.Graphics.DrawPath(pen, path);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Unselected items draw no fill, so the strip background shows through.
            if (!e.Item.Selected)
                return;

            // The hover shape is inset 4 px left and right and 1 px top and bottom. Math.Max keeps
            // it at least 1 px, so a 6 px-wide item gives width 1 rather than -2.
            var bounds = new Rectangle(
                4,
                1,
                Math.Max(1, e.Item.Width - 8),
                Math.Max(1, e.Item.Height - 2));
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = RoundedRect(bounds, 6);
            // An item counts as a danger item only when its Tag is the string "danger", in any
            // letter case. A non-string Tag becomes null and counts as normal. Danger items get a
            // pink fill and border instead of the palette colors.
            var isDanger = string.Equals(e.Item.Tag as string, "danger", StringComparison.OrdinalIgnoreCase);
            using var brush = new SolidBrush(isDanger ? Color.FromArgb(255, 241, 244) : SoftUiPalette.Mist);
            using var pen = new Pen(isDanger ? Color.FromArgb(244, 205, 214) : SoftUiPalette.BrandFog);
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(pen, path);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            var isDanger = string.Equals(e.Item.Tag as string, "danger", StringComparison.OrdinalIgnoreCase);
            // The danger color wins even while hovered. Other items use BrandDeep when selected
            // and Ink otherwise.
            e.TextColor = isDanger
                ? SoftUiPalette.Danger
                : e.Item.Selected
                    ? SoftUiPalette.BrandDeep
                    : SoftUiPalette.Ink;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // The line runs across the middle with 12 px margins. Math.Max keeps the end at or
            // past the start, so a 20 px item gives a zero-length line from 12 to 12.
            var y = e.Item.Height / 2;
            using var pen = new Pen(SoftUiPalette.Line);
            e.Graphics.DrawLine(pen, 12, y, Math.Max(12, e.Item.Width - 12), y);
        }
    }

    /// <summary>
    /// Colors for parts the renderer does not repaint. The pressed and image-margin gradients are
    /// flattened to single colors.
    /// </summary>
    private sealed class SoftTrayColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => SoftUiPalette.Background;

        public override Color MenuBorder => SoftUiPalette.Line;

        public override Color MenuItemBorder => SoftUiPalette.BrandFog;

        public override Color MenuItemSelected => SoftUiPalette.Mist;

        public override Color MenuItemPressedGradientBegin => SoftUiPalette.Mist;

        public override Color MenuItemPressedGradientMiddle => SoftUiPalette.Mist;

        public override Color MenuItemPressedGradientEnd => SoftUiPalette.Mist;

        public override Color ImageMarginGradientBegin => SoftUiPalette.Background;

        public override Color ImageMarginGradientMiddle => SoftUiPalette.Background;

        public override Color ImageMarginGradientEnd => SoftUiPalette.Background;

        public override Color SeparatorDark => SoftUiPalette.Line;

        public override Color SeparatorLight => SoftUiPalette.Surface;
    }

    private sealed record ResolvedOcrTextStyle(
        string EastAsianFont,
        string LatinFont,
        int ColorRgb,
        bool Bold);

    /// <summary>
    /// Optionally waits, runs the check, and posts either a prompt or a "current" notice. It always
    /// clears the running flag, then replays one pending interactive request if nothing was shown.
    /// </summary>
    private async Task ExecuteInitialVersionUpdateCheckInternalAsync(
        TimeSpan? initialDelay,
        bool force,
        bool notifyWhenCurrent)
    {
        var uiPosted = false;
        try
        {
            if (initialDelay is { } delay)
                await Task.Delay(delay);

            // The delay may span an exit or pause, so the state is checked again here and after
            // the network call.
            if (_isExiting || _isPaused)
                return;

            var info = await _versionUpdate.CheckAsync(force, CancellationToken.None);
            if (_isExiting || _isPaused)
                return;

            // A null result posts the "current" notice only when notifyWhenCurrent asks for it.
            if (info is null)
            {
                if (notifyWhenCurrent)
                {
                    PostVersionUpdateUi(NotifyVersionUpdateCurrent);
                    uiPosted = true;
                }
                return;
            }

            // uiPosted is set before posting, so a throwing post still counts as shown and blocks
            // a repeat check in the finally.
            uiPosted = true;
            try
            {
                PostVersionUpdateUi(() => ShowVersionUpdatePrompt(info, force));
            }
            catch
            {
            }
        }
        finally
        {
            // The running flag is cleared first so the replayed check can start. Exchange reads
            // and clears the pending flag in one step, so a pending request replays at most once,
            // forced and with the "current" notice on.
            Interlocked.Exchange(ref _versionUpdateCheckRunning, 0);
            if (Interlocked.Exchange(ref _versionUpdateInteractivePending, 0) == 1
                && !uiPosted
                && !_isExiting
                && !_isPaused)
            {
                try
                {
                    PostVersionUpdateUi(() => QueueVersionUpdateCheck(force: true, notifyWhenCurrent: true));
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// async void handler. Any exception inside the try is caught and reported, and the finally
    /// always refreshes the UI state.
    /// </summary>
    private async void SmartRemoveBackgroundFromImageSurface()
    {
        // An already running removal is ignored silently. The other guards report why nothing
        // starts.
        if (_backgroundRemoval.GetClientState().Busy)
            return;
        if (_imageEffects.GetClientState().Busy)
        {
            _imageEffects.ReportError("图片仍在处理中，请稍候再试");
            return;
        }
        if (!_imageEffects.TryGetSourcePath(out var sourcePath))
        {
            _imageEffects.ReportError("请先在图片处理中读取一张图片");
            return;
        }
        if (!_backgroundRemoval.GetClientState().Available)
        {
            _imageEffects.ReportError("智能扣图需要登录青禾账号后使用");
            return;
        }

        SendUiState();
        _imageEffects.ReportBusy("智能扣图正在消耗云端算力处理，完成后会自动更新当前图片");
        // Starts a one-item batch, matching index 1 of total 1 below.
        _backgroundRemoval.Begin(1);
        var cutoutPath = string.Empty;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the report calls and
            // SendUiState run there.
            var result = await _backgroundRemoval.ProcessAsync(
                    sourcePath,
                    index: 1,
                    total: 1,
                    _pauseCancellationTokenSource.Token)
                .ConfigureAwait(true);
            // Usage is synced before the success test, so the remaining count updates even on
            // failure.
            SyncBackgroundRemovalUsage(result.RemainingToday);
            cutoutPath = result.ResultPath;
            if (!result.Success)
            {
                var error = string.IsNullOrWhiteSpace(result.Error)
                    ? "智能扣图未完成，请稍后重试"
                    : result.Error;
                _backgroundRemoval.ReportError(error);
                _imageEffects.ReportError(error);
                return;
            }

            var applied = await _imageEffects
                .ImportSourceAsync(cutoutPath, "智能扣图透明结果.png", ImageEffectParameters.Default)
                .ConfigureAwait(true);
            // A failed import returns without a message. The finally covers it through the Busy
            // check.
            if (!applied)
                return;
            _imageEffectsHasSyncedBackgroundResult = true;
            _backgroundRemoval.CompleteWorkspaceSync();
            _imageEffects.ReportStatus("智能扣图完成，透明结果已载入图片处理；可继续编辑或加载到本页");
            try
            {
                _trayIconValue?.ShowBalloonTip(
                    1800,
                    "青禾 PPT 插件",
                    "智能扣图完成：透明结果已同步到图片处理",
                    ToolTipIcon.Info);
            }
            catch
            {
            }
        }
        catch (OperationCanceledException) when (_pauseCancellationTokenSource.IsCancellationRequested)
        {
            _backgroundRemoval.ReportError("扣图已取消，可重新开始");
            _imageEffects.ReportError("扣图已取消，可重新开始");
        }
        catch (Exception exception)
        {
            _backgroundRemoval.ReportError(exception.Message);
            _imageEffects.ReportError($"智能扣图失败：{exception.Message}");
        }
        finally
        {
            // The cutout path is passed on every path, including after a successful import. It is
            // still empty if processing threw.
            BackgroundRemovalService.TryDelete(cutoutPath);
            // Catches runs that ended without completing the workspace sync, such as a false
            // import, and tells the user to retry.
            if (_backgroundRemoval.GetClientState().Busy)
                _backgroundRemoval.ReportError("扣图结果未能载入，请重试");
            SendUiState();
        }
    }
}
