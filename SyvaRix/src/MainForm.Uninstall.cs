/*
 * Handles the main form's tray menu and session-host entry points: it draws the tray menu icons,
 * exits or restarts the process, pauses and resumes runtime activity, opens the settings panel and
 * session feature surfaces, and drives session scaling. Most entry points first check the shared
 * flags _isExiting, _isPaused, _sessionMode and _previewMode and return early when they block the
 * action. Experimental feature opens are tied to _experimentalFeatureOpenGeneration: each open or
 * invalidation bumps it, and an async access check continues only while its own number is still
 * current. _pauseCancellationTokenSource is shared by pause, session cancellation and account
 * calls; once it is cancelled, ResumePlugin or PrepareSessionReuse must replace it before later
 * opens can pass that currency check.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using SyvaRix.Forms;
using SyvaRix.Session;
using SyvaRix.Utilities;

namespace SyvaRix;

public sealed partial class MainForm
{
    /// <summary>
    /// Draws an 18×18 transparent glyph with round-capped 1.65 px strokes. Power is drawn in the
    /// danger colour and every other glyph in the brand colour. A glyph value with no case returns
    /// a blank bitmap. The Graphics and Pen are disposed here, but the returned Bitmap belongs to
    /// the caller.
    /// </summary>
    private static Bitmap CreateTrayMenuIcon(TrayMenuGlyph glyph)
    {
        var bitmap = new Bitmap(18, 18);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);
        var color = glyph == TrayMenuGlyph.Power
            ? SoftUiPalette.Danger
            : SoftUiPalette.BrandDeep;
        using var pen = new Pen(color, 1.65f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        switch (glyph)
        {
            case TrayMenuGlyph.Panel:
                // The rounded frame plus two unequal bars inside it suggest a panel; the shorter
                // second bar ends at x=11.0 instead of 12.8.
                using (var roundedRect = RoundedRect(new Rectangle(2, 3, 14, 12), 3))
                {
                    graphics.DrawPath(pen, roundedRect);
                }
                graphics.DrawLine(pen, 5.5f, 6.3f, 12.8f, 6.3f);
                graphics.DrawLine(pen, 5.5f, 9.4f, 11.0f, 9.4f);
                break;
            case TrayMenuGlyph.Update:
                graphics.DrawLine(pen, 9.0f, 2.7f, 9.0f, 11.0f);
                graphics.DrawLine(pen, 5.8f, 8.2f, 9.0f, 11.3f);
                graphics.DrawLine(pen, 12.2f, 8.2f, 9.0f, 11.3f);
                graphics.DrawLine(pen, 3.7f, 14.2f, 14.3f, 14.2f);
                break;
            case TrayMenuGlyph.Restart:
                // The arc starts at -65° and sweeps 285°, leaving a 75° gap near the top right.
                // The two short lines from (2.8, 4.6) then form an arrowhead at the left end of
                // the arc.
                graphics.DrawArc(pen, 3.0f, 3.0f, 12.0f, 12.0f, -65, 285);
                graphics.DrawLine(pen, 2.8f, 4.6f, 3.1f, 8.2f);
                graphics.DrawLine(pen, 2.8f, 4.6f, 6.3f, 4.2f);
                break;
            case TrayMenuGlyph.Power:
                // The 264° arc leaves a gap at the top, and the vertical stroke from y=2.1 to 8.4
                // drops through that gap to form the power symbol.
                graphics.DrawArc(pen, 3.2f, 3.8f, 11.6f, 11.6f, -42, 264);
                graphics.DrawLine(pen, 9.0f, 2.1f, 9.0f, 8.4f);
                break;
        }
        return bitmap;
    }

    /// <summary>
    /// Shuts the process down from the tray. _exitRequested makes any second call a no-op, and
    /// _allowExit and _isExiting are set before anything else so the other handlers in this file
    /// see the exit at once. Each UI teardown step has its own empty catch, so one failure does not
    /// skip the remaining steps.
    /// </summary>
    private void RequestExitFromTray()
    {
        if (_exitRequested)
        {
            return;
        }

        _exitRequested = true;
        _allowExit = true;
        _isExiting = true;
        try
        {
            Cursor.Current = Cursors.Default;
        }
        catch
        {
        }

        try
        {
            UseWaitCursor = false;
        }
        catch
        {
        }

        try
        {
            _trayMenu.Close(ToolStripDropDownCloseReason.AppClicked);
        }
        catch
        {
        }

        try
        {
            _trayMenu.Enabled = false;
        }
        catch
        {
        }

        try
        {
            _settingsForm?.Hide();
        }
        catch
        {
        }

        try
        {
            _trayIcon.Visible = false;
        }
        catch
        {
        }

        try
        {
            // The handle is checked first because reading Handle on a form without one would
            // create a window just to hide it.
            if (IsHandleCreated && IsPanelVisible())
            {
                Win32.HideWindow(Handle);
            }
        }
        catch
        {
        }

        // This is armed before Close is attempted, so the process still ends after the fail-safe
        // delay if closing hangs or throws somewhere deeper.
        ScheduleExitFailSafe();
        try
        {
            // Close is posted rather than called directly, which lets the tray menu click handler
            // unwind first. If posting fails, a direct Close is tried, and Environment.Exit(0) is
            // the last resort.
            BeginInvoke(new Action(Close));
        }
        catch
        {
            try
            {
                Close();
            }
            catch
            {
                Environment.Exit(0);
            }
        }
    }

    /// <summary>
    /// Restarts by scheduling a relaunch and then exiting through RequestExitFromTray. The exit
    /// happens only if the relaunch was scheduled; otherwise a warning balloon is shown and the
    /// process keeps running.
    /// </summary>
    private void RestartPluginFromTray()
    {
        if (_previewMode || _exitRequested || _isExiting)
        {
            return;
        }

        var restartScheduled = SchedulePluginProcessRestart();
        if (!restartScheduled)
        {
            SetStatus("重启演示云帆：无法创建重启任务");
            try
            {
                _trayIcon.ShowBalloonTip(1400, ProductDisplayName, "无法创建重启任务，请手动退出后重新打开演示云帆", ToolTipIcon.Warning);
            }
            catch
            {
            }
            return;
        }

        SetStatus("重启演示云帆：正在退出并重新启动");
        RequestExitFromTray();
    }

    /// <summary>
    /// Starts a hidden PowerShell that waits for this process id to end, sleeps 350 ms, and then
    /// launches the same executable with --restart-complete-toast in its own directory. It returns
    /// true only when Process.Start returned a process object. A missing executable path or any
    /// exception returns false. The using statement only releases the Process object; the
    /// PowerShell child keeps running after this process exits.
    /// </summary>
    private bool SchedulePluginProcessRestart()
    {
        try
        {
            var executablePath = Application.ExecutablePath;
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                return false;
            }

            var workingDirectory = Path.GetDirectoryName(executablePath);
            // If Path.GetDirectoryName yields nothing, for example for a root path, the
            // application base directory is used as the working directory instead.
            if (string.IsNullOrWhiteSpace(workingDirectory))
            {
                workingDirectory = AppContext.BaseDirectory;
            }
            // The paths are embedded as single-quoted PowerShell literals, so spaces and most
            // special characters in them are not interpreted by the shell.
            var command =
                $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
                "Start-Sleep -Milliseconds 350; " +
                $"Start-Process -FilePath {QuotePowerShellLiteral(executablePath)} -WorkingDirectory {QuotePowerShellLiteral(workingDirectory)} " +
                "-ArgumentList '--restart-complete-toast'";
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                ArgumentList =
                {
                    "-NoProfile",
                    "-ExecutionPolicy", "Bypass",
                    "-WindowStyle", "Hidden",
                    "-Command", command,
                },
            });
            return process is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Wraps a value in single quotes and doubles each embedded single quote, which is how
    /// PowerShell escapes them inside a single-quoted string. For example, C:\a'b becomes
    /// 'C:\a''b'.
    /// </summary>
    private static string QuotePowerShellLiteral(string value)
    {
        return "'" + value.Replace("'", "''") + "'";
    }

    /// <summary>
    /// Runs on the thread pool, waits ShutdownFailSafeMilliseconds, and then kills the process with
    /// exit code 0 regardless of how far the normal close got. Preview mode never arms it.
    /// </summary>
    private void ScheduleExitFailSafe()
    {
        if (_previewMode)
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(SessionLifetimeMonitor.ShutdownFailSafeMilliseconds).ConfigureAwait(false);
                Environment.Exit(0);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// A paused plugin refuses to show the panel and explains why through the status line and a
    /// balloon. Otherwise it forces an attach to the PowerPoint window.
    /// </summary>
    private void ShowPanelFromTray()
    {
        if (_isPaused)
        {
            SetStatus("插件已暂停，请先恢复");
            try
            {
                _trayIcon.ShowBalloonTip(1200, "演示云帆 PPT 插件", "插件已暂停，请先恢复", ToolTipIcon.Info);
            }
            catch
            {
            }
            return;
        }

        AttachToPowerPointWindow(force: true);
    }

    /// <summary>
    /// Shows the settings panel, which may be newly created or reused, owned by the current
    /// PowerPoint window, and pushes UI state to it.
    /// </summary>
    private void ShowSettingsPanelFromTray()
    {
        if (_isExiting)
        {
            return;
        }

        var panel = EnsureSettingsPanel();
        panel?.ShowSettings(_pptOwnerWindow);
        SendUiState();
        // When the page already reports WebReady, the ready handler is called here directly. This
        // gives a reused panel the same handling that a first load gets through readyHandler.
        if (_settingsForm?.WebReady == true)
        {
            HandleSettingsPanelReady();
        }
    }

    /// <summary>
    /// Returns the live settings panel, creating one if needed. It returns null in preview mode,
    /// while exiting, or when construction throws; a failed construction also clears the field so
    /// the next call tries again.
    /// </summary>
    private SettingsPanelForm? EnsureSettingsPanel()
    {
        if (_previewMode || _isExiting)
        {
            return null;
        }

        var existing = _settingsForm;
        if (existing is not null && !existing.IsDisposed)
        {
            return _settingsForm;
        }

        try
        {
            var created = new SettingsPanelForm(
                _appIcon,
                previewMode: false,
                messageHandler: HandleWebMessage,
                readyHandler: HandleSettingsPanelReady,
                settings: _settings,
                hostKind: _hostKind);
            _settingsForm = created;
            // Only in session mode is the panel's close wired to NotifySessionSurfaceClosed.
            if (_sessionMode)
            {
                Session.SessionSurfaceCloseBinder.Bind(created, NotifySessionSurfaceClosed);
            }
            return created;
        }
        catch
        {
            _settingsForm = null;
            return null;
        }
    }

    // The settings page's sign-in (posted, so no dialog runs inside the page's message): the login form,
    // owned by the settings window, sends and checks the code; once signed in the session is refreshed.
    private void ShowAccountLoginForm()
    {
        using var form = new BralefenLoginForm(_account, _settings.BralefenAccount.Email);
        // The login dialog is owned by the settings window only if that window still exists and is
        // not disposed; otherwise it has no owner.
        if (form.ShowDialog(_settingsForm is { IsDisposed: false } owner ? owner : null) == DialogResult.OK)
        {
            RunAccountOperation(async token => (await _account.RefreshSessionAsync(token)).Message);
        }
    }

    // An account request of the settings page: its answer or the client's refusal goes to the status line,
    // and the state refresh that carries it carries the account too.
    private async void RunAccountOperation(Func<CancellationToken, Task<string>> operation)
    {
        try
        {
            // ConfigureAwait(true) makes the continuation resume on the captured context, so
            // SetStatus runs on the UI thread. Cancelling the shared pause token ends the
            // operation silently, without a status message.
            SetStatus(await operation(_pauseCancellationTokenSource.Token).ConfigureAwait(true));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message);
        }
    }

    /// <summary>
    /// Records the session owner and its process id only when ownerWindow is itself a top-level
    /// root window. A child window, or a handle with no root, clears both values instead.
    /// </summary>
    internal void UpdateSessionHostWindowBinding(IntPtr ownerWindow)
    {
        if (!_sessionMode)
        {
            return;
        }

        var rootWindow = Win32.GetRootWindow(ownerWindow);
        if (rootWindow == IntPtr.Zero || rootWindow != ownerWindow)
        {
            _sessionOwnerRootWindow = IntPtr.Zero;
            _sessionUiProcessId = 0;
            return;
        }

        _sessionOwnerRootWindow = rootWindow;
        _sessionUiProcessId = Win32.GetWindowProcessIdValue(rootWindow);
    }

    /// <summary>
    /// Any experimental open still in flight is invalidated first, so a late access check cannot
    /// open a surface over this settings panel. Resetting _sessionSurfaceCloseNotified lets the
    /// next close of this surface notify again.
    /// </summary>
    internal void ShowSettingsPanelFromExternalActivation(IntPtr ownerWindow)
    {
        if (_isExiting)
        {
            return;
        }
        InvalidateExperimentalFeatureOpen();
        _pptOwnerWindow = IsUsablePowerPointWindow(ownerWindow)
            ? ownerWindow
            : ResolveActivePowerPointWindow();
        Interlocked.Exchange(ref _sessionSurfaceCloseNotified, 0);
        ShowSettingsPanelFromTray();
    }

    /// <summary>
    /// Hides the settings panel without disposing it, so a later activation can reuse it through
    /// EnsureSettingsPanel.
    /// </summary>
    internal void HideSettingsPanelForSession()
    {
        if (!_sessionMode || _isExiting)
        {
            return;
        }
        try
        {
            if (_settingsForm is not null && !_settingsForm.IsDisposed && _settingsForm.Visible)
            {
                _settingsForm.Hide();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// CancelSessionTasks and PausePlugin cancel _pauseCancellationTokenSource. A cancelled source
    /// would make IsExperimentalFeatureOpenCurrent return false for every later open, so a reused
    /// session gets a fresh source here.
    /// </summary>
    internal void PrepareSessionReuse()
    {
        if (!_sessionMode || _isExiting || IsDisposed)
        {
            return;
        }
        if (_pauseCancellationTokenSource.IsCancellationRequested)
        {
            try { _pauseCancellationTokenSource.Dispose(); } catch { }
            _pauseCancellationTokenSource = new CancellationTokenSource();
        }
        Interlocked.Exchange(ref _sessionSurfaceCloseNotified, 0);
    }

    /// <summary>
    /// Ends the active feature surface: it invalidates pending opens, cancels session work,
    /// deactivates the feature panel, and lifts the wheel suppression that the panel had set.
    /// </summary>
    internal void HideFeaturePanelForSession()
    {
        if (!_sessionMode || _isExiting || IsDisposed)
        {
            return;
        }
        InvalidateExperimentalFeatureOpen();
        CancelSessionTasks();
        try { _sessionFeaturePanel?.DeactivateSessionSurface(); } catch { }
        SetWheelInteractionSuppressedByFeaturePanel(false);
    }

    /// <summary>
    /// Reuses the existing feature panel only when its FeatureKey matches featureId, ignoring case,
    /// and a usable PowerPoint window can be resolved. On any mismatch it returns false and changes
    /// nothing except _pptOwnerWindow.
    /// </summary>
    internal bool ReactivateSessionFeature(string featureId, IntPtr ownerWindow)
    {
        if (!_sessionMode || _isExiting || IsDisposed)
        {
            return false;
        }
        var panel = _sessionFeaturePanel;
        if (panel is null ||
            panel.IsDisposed ||
            !string.Equals(panel.FeatureKey, featureId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        _pptOwnerWindow = IsUsablePowerPointWindow(ownerWindow)
            ? ownerWindow
            : ResolveActivePowerPointWindow();
        if (!IsUsablePowerPointWindow(_pptOwnerWindow))
        {
            return false;
        }
        AttachPanelToPowerPoint(_pptOwnerWindow);
        panel.ReactivateSessionSurface(_pptOwnerWindow);
        SetWheelInteractionSuppressedByFeaturePanel(true);
        return true;
    }

    /// <summary>
    /// Each call takes a new generation number. An experimental feature whose beta access has not
    /// been verified online goes through the async check. Any other feature opens at once, provided
    /// nothing has invalidated the request and the form is not exiting, disposed or cancelled.
    /// </summary>
    internal void OpenSessionSurface(string featureId, IntPtr ownerWindow)
    {
        if (!_sessionMode || _isExiting)
        {
            return;
        }
        var requestGeneration = Interlocked.Increment(ref _experimentalFeatureOpenGeneration);
        if (Services.PresentationFeatureCatalog.TryGetSessionFeature(featureId, out var feature) &&
            feature.Maturity == AlvoMex.Presentation.PresentationFeatureMaturity.Experimental &&
            !_settings.BralefenAccount.BetaAccessVerifiedOnline)
        {
            // The task is discarded on purpose; the generation checks inside the async path decide
            // whether it still opens anything when it finishes.
            _ = OpenExperimentalSessionSurfaceAsync(
                featureId,
                ownerWindow,
                feature.FeatureId,
                requestGeneration);
            return;
        }
        if (!IsExperimentalFeatureOpenCurrent(requestGeneration))
        {
            return;
        }
        OpenSessionSurfaceAfterAccessCheck(featureId, ownerWindow);
    }

    private async Task OpenExperimentalSessionSurfaceAsync(
        string featureId,
        IntPtr ownerWindow,
        string catalogFeatureId,
        int requestGeneration)
    {
        if (!await RefreshExperimentalFeatureAccessIfRequiredAsync(
                catalogFeatureId,
                requestGeneration,
                "会话功能：" + featureId))
        {
            return;
        }
        // _sessionMode is checked again because the session may have ended while the access check
        // was awaiting.
        if (!IsExperimentalFeatureOpenCurrent(requestGeneration) || !_sessionMode)
        {
            return;
        }
        OpenSessionSurfaceAfterAccessCheck(featureId, ownerWindow);
    }

    /// <summary>
    /// The catalog and access check runs before any window binding. A rejected feature is written
    /// to the diagnostics log and the status line, and the settings panel is shown instead of the
    /// surface.
    /// </summary>
    private void OpenSessionSurfaceAfterAccessCheck(string featureId, IntPtr ownerWindow)
    {
        if (!_sessionMode || _isExiting || IsDisposed)
        {
            return;
        }
        if (!CanOpenSessionFeature(featureId, out var rejectReason))
        {
            Session.SessionDiagnostics.Write(
                $"sessionFeature=rejected host={AlvoMex.Presentation.PresentationHosts.ToProtocolValue(_hostKind)} " +
                $"feature={featureId} reason={rejectReason}");
            SetStatus(rejectReason);
            ShowSettingsPanelFromTray();
            return;
        }
        Interlocked.Exchange(ref _sessionSurfaceCloseNotified, 0);
        _pptOwnerWindow = IsUsablePowerPointWindow(ownerWindow)
            ? ownerWindow
            : ResolveActivePowerPointWindow();

        // The id is trimmed and lower-cased, so " OCR " selects the ocr case. Because
        // CanOpenSessionFeature already requires a catalog entry, the default branch runs only for
        // registered ids that have no case here.
        switch ((featureId ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "imageeffects":
                OpenImageEffectsPanel();
                break;
            case "dreamina":
                OpenDreaminaPanel();
                break;
            case "ocr":
                OpenImageTextExtractPanel();
                break;
            case "backgroundremoval":
                OpenBackgroundRemovalPanel();
                break;
            case "similar":
                OpenSimilarSelectPanel();
                break;
            case "theme":
                OpenThemeReplace();
                break;
            case "timeline":
                OpenAnimationTimelinePanel();
                break;
            case "font":
                FontReplaceClick(ctrlKey: false, rightClick: false);
                break;
            case "material":
                OpenMaterialExpress();
                break;
            case "adaptivetouchkeyboard":
                OpenAdaptiveTouchKeyboard();
                break;
            default:
                ShowSettingsPanelFromTray();
                // For such ids, the account session is refreshed in the background and the UI
                // state is refreshed afterwards, while the settings panel is already on screen.
                _ = Task.Run(async () =>
                {
                    await _account.RefreshSessionAsync(_pauseCancellationTokenSource.Token);
                    RequestUiStateRefresh();
                });
                break;
        }
    }

    /// <summary>
    /// Returns true only when the request is still current and the feature may run. A
    /// non-experimental or unknown id skips the account checks. If beta access is not yet verified
    /// online, the account session is refreshed first. Cancellation returns false without any
    /// message, and a stale request returns false without touching the UI.
    /// </summary>
    private async Task<bool> RefreshExperimentalFeatureAccessIfRequiredAsync(
        string featureId,
        int requestGeneration,
        string displayName)
    {
        if (!Services.PresentationFeatureCatalog.TryGet(featureId, out var feature) ||
            feature.Maturity != AlvoMex.Presentation.PresentationFeatureMaturity.Experimental)
        {
            return IsExperimentalFeatureOpenCurrent(requestGeneration);
        }
        if (!_settings.BralefenAccount.BetaAccessVerifiedOnline)
        {
            SetStatus(displayName + "：正在联网验证测试资格");
            SyvaRix.Services.BralefenAccountSyncResult refreshResult;
            try
            {
                refreshResult = await _account.RefreshSessionAsync(
                    _pauseCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // By the time the refresh throws, a newer open or an exit may have happened, so
                // the status line is only written for a request that is still current.
                if (!IsExperimentalFeatureOpenCurrent(requestGeneration))
                {
                    return false;
                }
                SetStatus(displayName + "：测试资格验证失败：" + ex.GetBaseException().Message);
                SynchronizeDeveloperFeatureAccess();
                return false;
            }
            if (!IsExperimentalFeatureOpenCurrent(requestGeneration))
            {
                return false;
            }
            RequestUiStateRefresh();
            if (!refreshResult.Ok)
            {
                SetStatus(displayName + "：测试资格验证失败：" + refreshResult.Message);
                SynchronizeDeveloperFeatureAccess();
                return false;
            }
        }
        // This check runs whether or not a refresh happened, so an account that is verified online
        // but lacks experimental rights is still refused here.
        if (!Services.UserPanelStateService.CanUseExperimentalFeatures(
                _settings.BralefenAccount))
        {
            if (!IsExperimentalFeatureOpenCurrent(requestGeneration))
            {
                return false;
            }
            SynchronizeDeveloperFeatureAccess();
            SetStatus(displayName + "：当前账号没有有效的 experimental 测试资格");
            return false;
        }
        return IsExperimentalFeatureOpenCurrent(requestGeneration);
    }

    /// <summary>
    /// A request is current only while its generation is the latest one and the form is neither
    /// exiting, disposed nor cancelled. For example, an open that took generation 5 is dropped if a
    /// hide has since moved the counter to 6.
    /// </summary>
    private bool IsExperimentalFeatureOpenCurrent(int requestGeneration)
    {
        return requestGeneration == Volatile.Read(ref _experimentalFeatureOpenGeneration) &&
            !_isExiting &&
            !IsDisposed &&
            !_pauseCancellationTokenSource.IsCancellationRequested;
    }

    /// <summary>
    /// Bumping the counter makes every generation handed out so far stale without tracking the
    /// individual requests.
    /// </summary>
    private void InvalidateExperimentalFeatureOpen()
    {
        Interlocked.Increment(ref _experimentalFeatureOpenGeneration);
    }

    /// <summary>
    /// Normalizes the id the same way as the switch above. An id with no session catalog entry is
    /// refused with a host-specific reason; otherwise the feature-access policy decides. An empty
    /// id is given a different display label for that decision.
    /// </summary>
    private bool CanOpenSessionFeature(string featureId, out string reason)
    {
        var normalizedFeatureId = (featureId ?? string.Empty).Trim().ToLowerInvariant();
        if (!Services.PresentationFeatureCatalog.TryGetSessionFeature(
                normalizedFeatureId, out var feature))
        {
            reason = _hostProfile.DisplayName + " 未登记该会话功能，已安全关闭";
            return false;
        }
        var accessDecision = _featureAccess.CanExecuteCatalogFeature(
            feature.FeatureId,
            normalizedFeatureId.Length == 0 ? "快捷键设置" : "会话功能：" + normalizedFeatureId);
        reason = accessDecision.Message;
        return accessDecision.Allowed;
    }

    /// <summary>
    /// Only the exact text "right", in any case, counts as a right-button click; any other button
    /// value is treated as the left button.
    /// </summary>
    internal bool ExecuteSessionAction(string action, bool ctrlKey, string button)
    {
        if (!_sessionMode || _isExiting || _isPaused || string.IsNullOrWhiteSpace(action))
        {
            return false;
        }

        var rightButton = string.Equals(button, "right", StringComparison.OrdinalIgnoreCase);
        return _modules.TryHandleUiAction(new Modules.UiActionRequest(action, ctrlKey, rightButton));
    }

    /// <summary>
    /// Reports the scale as armed only when hover is armed and the scale module is active. The
    /// percent falls back to 100 while the module is inactive.
    /// </summary>
    internal RadialScaleState SessionScaleState
    {
        get
        {
            return new RadialScaleState(
                _scaleHoverArmed && _scale.Active,
                _scale.Active ? _scale.Percent : 100,
                _statusText);
        }
    }

    /// <summary>
    /// Requires session mode, no pause or exit, a host that supports stateful scaling, and
    /// permission for the scale feature. It then marks the session scale surface active and
    /// simulates the pointer entering the ring. The result tells whether that actually armed the
    /// scale.
    /// </summary>
    internal bool BeginSessionScale()
    {
        if (!_sessionMode || _isExiting || _isPaused)
        {
            return false;
        }
        if (!_hostProfile.Supports(AlvoMex.Presentation.PresentationHostCapabilities.StatefulScale))
        {
            return false;
        }
        if (!_featureAccess.CanExecuteCatalogFeature("feature:efficiency.scale", "无界缩放").Allowed)
        {
            return false;
        }
        _sessionScaleSurfaceActive = true;
        RingMouseEnter();
        return _scaleHoverArmed && _scale.Active;
    }

    /// <summary>
    /// Only the sign of direction is used, so 3 and 120 both step once upward. The modifier flags
    /// are OR-ed together, meaning Ctrl+Shift sends Control | Shift. Steps are ignored unless
    /// BeginSessionScale armed the surface.
    /// </summary>
    internal bool StepSessionScale(int direction, bool ctrlKey = false, bool shiftKey = false, bool altKey = false)
    {
        if (!_sessionMode || _isExiting || _isPaused || direction == 0)
        {
            return false;
        }
        if (!_sessionScaleSurfaceActive || !_scaleHoverArmed || !_scale.Active)
        {
            return false;
        }
        var modifiers = (ctrlKey ? ScaleWheelModifiers.Control : ScaleWheelModifiers.None)
            | (shiftKey ? ScaleWheelModifiers.Shift : ScaleWheelModifiers.None)
            | (altKey ? ScaleWheelModifiers.Alt : ScaleWheelModifiers.None);
        HandleScaleWheel(Math.Sign(direction), modifiers);
        return _scaleHoverArmed && _scale.Active;
    }

    internal void EndSessionScale()
    {
        // The surface flag is cleared before the guard, so StepSessionScale stops even when the
        // scale interaction itself is not cleared.
        _sessionScaleSurfaceActive = false;
        if (!_sessionMode || _isExiting)
        {
            return;
        }
        ClearScaleModuleInteraction(true);
    }

    /// <summary>
    /// Cancels session work and invalidates pending opens on the calling thread, then runs the
    /// close on the UI thread. Invoke blocks the caller until it finishes, and any failure there is
    /// swallowed. _allowExit is set before Close runs.
    /// </summary>
    internal void RequestSessionExit()
    {
        if (!_sessionMode || IsDisposed)
        {
            return;
        }
        InvalidateExperimentalFeatureOpen();
        CancelSessionTasks();
        _allowExit = true;
        try
        {
            if (InvokeRequired)
            {
                Invoke(new Action(ExitSession));
            }
            else
            {
                ExitSession();
            }
        }
        catch
        {
        }
        return;

        void ExitSession()
        {
            // IsDisposed is checked again inside the marshalled call because the form may have
            // been disposed while the call was queued.
            if (IsDisposed)
            {
                return;
            }
            DisposeOwnedPanelForms();
            Close();
        }
    }

    /// <summary>
    /// Stops everything a session may have started; each call has its own catch so one failure does
    /// not block the rest. Under _dreaminaTaskSync, the queue is emptied and only tasks that are
    /// queued, running or applying are marked cancelled; tasks in any other phase keep their state.
    /// </summary>
    private void CancelSessionTasks()
    {
        InvalidateBoundlessToggle();
        try { _ocrCancellationTokenSource?.Cancel(); } catch { }
        try { _pauseCancellationTokenSource.Cancel(); } catch { }
        try { ClearImageEffectsSession(); } catch { }
        try { AlvoMex.Transfer.App.MaterialExpressFeature.Close(); } catch { }
        lock (_dreaminaTaskSync)
        {
            _dreaminaTaskQueue.Clear();
            foreach (var task in _dreaminaTasks.Where(task =>
                task.Phase is "queued" or "running" or "applying"))
            {
                task.Phase = "cancelled";
                task.Status = "会话已结束，任务已取消";
            }
        }
    }

    private void ToggleAltTakeoverFromTray()
    {
        if (_isExiting)
        {
            return;
        }
        // The setting value is flipped from the current one, so each click reverses the checkmark.
        HandleUiSetting("altTakeover", !_settings.AltTakeoverEnabled);
    }

    internal void SetAltTakeoverFromSessionTray(bool value)
    {
        if (_isExiting || IsDisposed)
        {
            return;
        }
        // Even when the value does not change, the UI state is still sent so the session tray
        // shows the current setting.
        if (_settings.AltTakeoverEnabled == value)
        {
            SendUiState();
            return;
        }
        HandleUiSetting("altTakeover", value);
    }

    private void ToggleShortcutDisabledFromTray()
    {
        if (_isExiting)
        {
            return;
        }
        // The current ShortcutLayerEnabled value is passed as the new "disabled" value: if the
        // layer is on, true is sent, which disables it. This matches the menu check, which shows
        // the inverse of ShortcutLayerEnabled.
        HandleUiSetting("shortcutDisabled", _settings.ShortcutLayerEnabled);
    }

    private void ToggleWheelAlwaysVisibleFromTray()
    {
        if (_isExiting)
        {
            return;
        }
        HandleUiSetting("wheelSectorsAlwaysVisible", !_settings.WheelSectorsAlwaysVisible);
    }

    private void CheckConnectionFromTray()
    {
        if (_isExiting)
        {
            return;
        }

        // Paused state blocks the connection check with the same message and balloon as
        // ShowPanelFromTray.
        if (_isPaused)
        {
            SetStatus("插件已暂停，请先恢复");
            try
            {
                _trayIcon.ShowBalloonTip(1200, "演示云帆 PPT 插件", "插件已暂停，请先恢复", ToolTipIcon.Info);
            }
            catch
            {
            }
            return;
        }

        ShowSettingsPanelFromTray();
        CheckAndRepairPowerPointConnection();
    }

    private void CheckVersionUpdateFromTray()
    {
        CheckVersionUpdateInteractive(showTrayProgress: true);
    }

    internal void CheckVersionUpdateFromPanel()
    {
        CheckVersionUpdateInteractive(showTrayProgress: false);
    }

    /// <summary>
    /// The tray and the panel share this path; only the tray path shows a progress balloon.
    /// </summary>
    private void CheckVersionUpdateInteractive(bool showTrayProgress)
    {
        if (_isExiting)
        {
            return;
        }

        if (_isPaused)
        {
            SetStatus("插件已暂停，请先恢复");
            try
            {
                _trayIcon.ShowBalloonTip(1200, "演示云帆 PPT 插件", "插件已暂停，请先恢复", ToolTipIcon.Info);
            }
            catch
            {
            }
            return;
        }

        // While a check is already running, no second check is started. Instead a pending
        // interactive flag is set so that the check can be re-queued when the current one is idle.
        if (Volatile.Read(ref _versionUpdateCheckRunning) != 0)
        {
            Interlocked.Exchange(ref _versionUpdateInteractivePending, 1);
            SendVersionUpdateState(
                "checking",
                "正在检查更新，请稍候");
            QueuePendingInteractiveVersionCheckIfIdle();
            return;
        }

        SetStatus("检查更新：正在检查版本清单");
        SendVersionUpdateState("checking", "正在检查线上版本");
        if (showTrayProgress)
        {
            try
            {
                _trayIcon.ShowBalloonTip(900, "演示云帆 PPT 插件", "正在检查更新", ToolTipIcon.Info);
            }
            catch
            {
            }
        }
        QueueVersionUpdateCheck(true, null, true);
        SendUiState();
    }

    private void UpdateTrayGlobalSettingsState()
    {
        _altTakeoverMenuItem.Checked = _settings.AltTakeoverEnabled;
        _shortcutDisabledMenuItem.Checked = !_settings.ShortcutLayerEnabled;
        _wheelAlwaysVisibleMenuItem.Checked = _settings.WheelSectorsAlwaysVisible;
    }

    private void TogglePausedFromTray()
    {
        if (_isPaused)
        {
            ResumePlugin();
            return;
        }

        PausePlugin();
    }

    /// <summary>
    /// The pause item and the tray tooltip both switch text between the paused and running states,
    /// picking the Chinese or English form through UiText and IsEnglishUi.
    /// </summary>
    private void UpdateTrayPauseState()
    {
        _pauseMenuItem.Text = _isPaused ? UiText("恢复插件", "Resume Plugin") : UiText("暂停插件", "Pause Plugin");
        _trayIcon.Text = _isPaused ? UiText("演示云帆：已暂停", "Demo BraleFen: Paused") : IsEnglishUi ? "Demo BraleFen" : ProductDisplayName;
    }

    /// <summary>
    /// _isPaused is set first so that handlers running during teardown already see the paused
    /// state. The OCR and pause tokens are then cancelled before hooks and timers stop, and the
    /// window bindings are cleared last by HidePanelForPausedPlugin.
    /// </summary>
    private void PausePlugin()
    {
        if (_previewMode || _isPaused || _isExiting)
        {
            return;
        }

        _isPaused = true;
        InvalidateBoundlessToggle();
        try
        {
            _ocrCancellationTokenSource?.Cancel();
        }
        catch
        {
        }

        try
        {
            _pauseCancellationTokenSource.Cancel();
        }
        catch
        {
        }

        StopRuntimeActivity(disableAddInShortcuts: true);
        HidePanelForPausedPlugin();
        SetStatus("插件已暂停");
        UpdateTrayPauseState();
        SendUiState();
    }

    private void ResumePlugin()
    {
        if (_previewMode || !_isPaused || _isExiting)
        {
            return;
        }

        // The cancelled source from PausePlugin is replaced before _isPaused is cleared, so work
        // started right after resuming does not inherit the old cancellation.
        try
        {
            _pauseCancellationTokenSource.Dispose();
        }
        catch
        {
        }
        _pauseCancellationTokenSource = new CancellationTokenSource();
        _isPaused = false;
        UpdateTrayPauseState();
        SetStatus("插件已恢复");
        _wheelHook.Start();
        _shortcutScopeTimer.Start();
        _layerTimer.Start();
        UpdateScalePointerTimerState();
        _versionUpdateTimer.Start();
        SyncInProcessShortcutConfig(immediate: true);
        EnsureShellHookState();
        // The owner window fields were zeroed when pausing, so a non-forced attach resolves the
        // PowerPoint window again from scratch.
        AttachToPowerPointWindow(force: false);
        RequestUiStateRefresh();
    }

    /// <summary>
    /// Stops every runtime timer and hook, then resets the scale, shortcut-recording and toast
    /// state to defaults. The save timer is stopped before FlushSettingsSave runs, so the save
    /// happens once here rather than from the timer.
    /// </summary>
    private void StopRuntimeActivity(bool disableAddInShortcuts)
    {
        _layerTimer.Stop();
        _settingsSaveTimer.Stop();
        _shortcutConfigDebounceTimer.Stop();
        _uiStateTimer.Stop();
        _shortcutToastTimer.Stop();
        _shortcutScopeTimer.Stop();
        _versionUpdateTimer.Stop();
        _scaleWheelUndoTimer.Stop();
        _scalePointerTimer.Stop();
        _panelDragTimer.Stop();

        try
        {
            FlushSettingsSave();
        }
        catch
        {
        }

        try
        {
            _hookValue?.CancelRecording();
        }
        catch
        {
        }

        try
        {
            _hookValue?.Stop();
        }
        catch
        {
        }

        try
        {
            _wheelHookValue?.Stop();
        }
        catch
        {
        }

        try
        {
            if (_shortcutToastValue?.Visible == true)
            {
                _shortcutToastValue.Hide();
            }
        }
        catch
        {
        }

        RestoreTemporaryScaleViewZoom();
        _recordingShortcutId = null;
        _recordingShortcutKeys = null;
        _pendingShortcutToastId = null;
        _keyboardScaleMode = false;
        _scalePointerInsideModule = false;
        _scaleSurfacePointerInside = false;
        _scaleSurfacePointerOutsideSinceUtc = DateTime.MinValue;
        _scaleHoverArmed = false;
        _scaleWheelShieldUntilUtc = DateTime.MinValue;
        ClearPopupRegion();
        ClearScaleWheelUndoBatch();
        _scaleValue?.Clear();
        ResetScaleOrbitAngle();
        lock (_shortcutDispatchSync)
        {
            _queuedRepeatShortcuts.Clear();
        }

        // The shortcut listener inside the add-in is switched off on the thread pool, so the
        // bridge call does not block the UI thread. _inProcessShortcutRuntimeActive is cleared
        // first, so the form stops treating that runtime as active.
        if (disableAddInShortcuts && !_previewMode)
        {
            _inProcessShortcutRuntimeActive = false;
            _ = Task.Run(() => _addInBridge.SetShortcutListenerEnabled(false, 40));
        }
    }

    /// <summary>
    /// Hides every live feature panel and the main window, then clears all remembered window
    /// bindings and the panel context timestamp. This makes the next attach start without stale
    /// window handles.
    /// </summary>
    private void HidePanelForPausedPlugin()
    {
        foreach (var panelForm in _featurePanels.Values.Where(form => !form.IsDisposed))
        {
            panelForm.HideForPowerPointUnavailable();
        }
        if (IsHandleCreated)
        {
            ClearPanelOwner();
            if (IsPanelVisible())
            {
                Win32.HideWindow(Handle);
            }
        }
        _pptOwnerWindow = IntPtr.Zero;
        _sessionOwnerRootWindow = IntPtr.Zero;
        _sessionUiProcessId = 0;
        _attachedOwnerWindow = IntPtr.Zero;
        _lastPanelContextShellWindow = IntPtr.Zero;
        _lastPanelContextOwnerWindow = IntPtr.Zero;
        _lastPanelContextInputActive = false;
        _lastPanelContextSyncUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread; otherwise it posts the action to the
    /// UI context. The posted callback checks the disposed and exiting flags again because they can
    /// change before it runs. Failures are only logged, with the exception type and HRESULT.
    /// </summary>
    private void BeginOnUiThread(Action action)
    {
        if (IsDisposed || _isExiting)
        {
            return;
        }

        if (Environment.CurrentManagedThreadId == _uiThreadId)
        {
            action();
            return;
        }

        try
        {
            _uiContext.Post(_ =>
            {
                if (IsDisposed || _isExiting)
                {
                    return;
                }

                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Session.SessionDiagnostics.Write(
                        $"uiDispatch=callback_failed exception={ex.GetType().Name} hresult=0x{ex.HResult:X8}");
                }
            }, null);
        }
        catch (Exception ex)
        {
            Session.SessionDiagnostics.Write(
                $"uiDispatch=post_failed exception={ex.GetType().Name} hresult=0x{ex.HResult:X8}");
        }
    }

    /// <summary>
    /// Runs the action on a background thread in a single-threaded apartment, which COM objects and
    /// the clipboard on Windows require. Exceptions are swallowed, and a background thread does not
    /// keep the process alive at exit.
    /// </summary>
    private void RunStaBackground(Action action)
    {
        var thread = new Thread(() =>
        {
            try
            {
                action();
            }
            catch
            {
            }
        })
        {
            IsBackground = true,
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Maps each theme slot id to the integer colour that _ppt.RgbInt gives for that slot's default
    /// hex. ToDictionary throws if two slots share an id.
    /// </summary>
    private Dictionary<int, int> DefaultThemeColors()
    {
        return ThemeSlots.ToDictionary(slot => slot.Id, slot => _ppt.RgbInt(slot.DefaultHex));
    }

}
