/*
 * Runs the version-update flow and opens the feature panels for the main form. A background check
 * in QueueVersionUpdateCheck hands its result to the UI context, which shows a prompt through the
 * web bridge. Accepting the prompt runs a guarded sequence that downloads, verifies and launches
 * the installer, or falls back to offering the official update page. Interlocked flags allow only
 * one check, one installer run and one boundless toggle at a time, and generation counters let
 * later requests or pauses void earlier ones. When a check finds developer-feature access gone,
 * the adaptive-touch LAN service and its panel are torn down.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using SyvaRix.Forms;
using SyvaRix.Models;
using SyvaRix.Modules;
using SyvaRix.Services;
using SyvaRix.Utilities;

namespace SyvaRix
{
public sealed partial class MainForm : DisplayAwareForm
{
    private void SendBetaAccessFlow(object payload)
    {
        // The payload becomes a JSON literal inside the script. The guarded call chain makes the
        // script do nothing when the bridge object or its method is missing from the page.
        var json = JsonSerializer.Serialize(payload);
        ExecuteUiScript($"window.SolveriaBridge && window.SolveriaBridge.setBetaAccessFlow && window.SolveriaBridge.setBetaAccessFlow({json});");
    }

    private async Task StartVerifiedUpgradeFromPromptAsync()
    {
        if (_isExiting || _isPaused) return;
        // Takes a local snapshot of the pending offer, so clearing _pendingVersionUpdate later in
        // this method cannot affect the run already under way.
        var info = _pendingVersionUpdate;
        if (info == null)
        {
            SetStatus("版本升级：请重新检查更新");
            SendUiState();
            return;
        }
        // Compare-exchange from 0 to 1 claims the single installer slot. A second click while a
        // download runs only re-sends the "downloading" state. The finally block releases the
        // slot.
        if (Interlocked.CompareExchange(ref _verifiedInstallerUpdateRunning, 1, 0) != 0)
        {
            SendVersionUpdateState("downloading", "安装包正在后台下载，请勿重复操作", null);
            return;
        }

        // The source is linked to the pause token, so pausing the add-in cancels the evaluation
        // and the download. It is stored in a field so other code can reach it while the run is
        // active.
        CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(_pauseCancellationTokenSource.Token);
        _verifiedInstallerUpdateCancellationTokenSource = cancellation;
        try
        {
            string currentExecutablePath = ResolveCurrentExecutablePath();
            // The offer is evaluated on the thread pool, which keeps file inspection off the UI
            // thread.
            var decision = await Task.Run(
                () => VerifiedInstallerUpdateService.EvaluateInstallOffer(info, currentExecutablePath),
                cancellation.Token);
            // The in-app path needs both conditions: the install mode must be "verified-installer"
            // (case-insensitive) and the evaluation must allow in-app install. Otherwise the user
            // gets the manual route with the evaluation's reason or a default text.
            if (!string.Equals(info.InstallMode, "verified-installer", StringComparison.OrdinalIgnoreCase) ||
                !decision.CanInstallInApp)
            {
                PromptOpenOfficialUpdatePage(string.IsNullOrWhiteSpace(decision.ManualInstallReason)
                    ? "当前版本不满足应用内安全更新条件。"
                    : decision.ManualInstallReason);
                SendVersionUpdateState("manual", "可通过官网下载覆盖安装，稍后也可重新检查。", null);
                return;
            }

            SendVersionUpdateState("downloading", "正在后台下载已签名安装包：0%", 0);
            SetStatus("版本升级：正在后台下载安装包");
            SendUiState();
            // Progress<T> is built on the UI thread, so its callback posts back there. At 100
            // percent the phase switches from "downloading" to "verifying" with its own message.
            var progress = new Progress<InstallerDownloadProgress>(value =>
            {
                if (_isExiting || IsDisposed) return;
                string phase = value.Percent >= 100 ? "verifying" : "downloading";
                string message = value.Percent >= 100
                    ? "下载完成，正在校验 SHA-256 与正式发布者签名"
                    : $"正在后台下载已签名安装包：{value.Percent}%";
                SendVersionUpdateState(phase, message, value.Percent);
                SetStatus("版本升级：" + message);
            });
            VerifiedInstallerDownloadResult result = await _verifiedInstallerUpdate.DownloadAndStartAsync(
                info,
                currentExecutablePath,
                progress,
                cancellation.Token);
            // The form may have closed while the download was awaited, so nothing is touched after
            // that.
            if (_isExiting || IsDisposed) return;

            _pendingVersionUpdate = null;
            // Recording the installed version makes ShowVersionUpdatePrompt skip non-forced
            // prompts for that same version.
            _completedVersionUpdate = info.LatestVersion;
            string completedMessage = string.IsNullOrWhiteSpace(result.CleanupWarning)
                ? "安装包已通过校验并启动；请保存演示文稿后完全关闭 PowerPoint，安装器不会强制关闭"
                : "安装包已通过校验并启动；缓存清理提示：" + result.CleanupWarning;
            SendVersionUpdateState("ready", completedMessage, 100);
            SetStatus("版本升级：" + completedMessage);
            SendUiState();
            // The tray balloon is optional, so a failure to show it is ignored.
            try
            {
                _trayIcon.ShowBalloonTip(4000, "演示云帆更新已就绪",
                    "请保存所有演示文稿并完全关闭 PowerPoint，然后在安装器中继续。",
                    ToolTipIcon.Info);
            }
            catch
            {
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported with the "error" phase, but only while the form is still
            // alive to show it.
            if (!_isExiting && !IsDisposed)
            {
                SendVersionUpdateState("error", "更新已取消，可稍后重新检查", null);
                SetStatus("版本升级：更新已取消");
                SendUiState();
            }
        }
        catch (Exception ex)
        {
            if (!_isExiting && !IsDisposed)
            {
                string message = "安全更新失败：" + ex.Message;
                SendVersionUpdateState("error", message, null);
                SetStatus("版本升级：" + message);
                SendUiState();
                // Any other failure stops the in-app update entirely and offers the official page
                // instead.
                PromptOpenOfficialUpdatePage(message + "\n\n为避免使用未完成校验的安装包，已停止应用内更新。");
            }
        }
        finally
        {
            // The field is cleared only if it still refers to this run's source. The run flag is
            // released last, so a new run cannot start before cleanup has finished.
            if (ReferenceEquals(_verifiedInstallerUpdateCancellationTokenSource, cancellation))
            {
                _verifiedInstallerUpdateCancellationTokenSource = null;
            }
            cancellation.Dispose();
            Interlocked.Exchange(ref _verifiedInstallerUpdateRunning, 0);
        }
    }

    private static string ResolveCurrentExecutablePath()
    {
        // ProcessPath is preferred; MainModule remains a fallback.
        string? processPath = Environment.ProcessPath;
        // Environment.ProcessPath is used only if it names an existing file. Otherwise the main
        // module's file name is used, and an empty string is returned if both are missing.
        if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath)) return processPath;

        using Process currentProcess = Process.GetCurrentProcess();
        string? modulePath = currentProcess.MainModule?.FileName;
        return string.IsNullOrWhiteSpace(modulePath) ? string.Empty : modulePath;
    }

    private void PromptOpenOfficialUpdatePage(string reason)
    {
        if (_isExiting || IsDisposed) return;
        // The second button (No) is the default, so pressing Enter declines to open a browser.
        DialogResult openPage = MessageBox.Show(this,
            reason + "\n\n是否在浏览器中打开演示云帆官方更新页？",
            "演示云帆更新",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (openPage != DialogResult.Yes) return;
        try
        {
            // The configured URL must parse as absolute, use https, and match a fixed host
            // (compared by IdnHost) and a fixed path once trailing slashes are trimmed. For
            // example, "/bralefen/" trims to "/bralefen" and passes. Any mismatch throws and ends
            // in the failure status below.
            if (!Uri.TryCreate(ProductInfo.WebsiteUrl, UriKind.Absolute, out Uri? officialPageUri) ||
                !string.Equals(officialPageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(officialPageUri.IdnHost, "updates.example", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(officialPageUri.AbsolutePath.TrimEnd('/'), "/bralefen", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("产品更新页地址无效。");
            }
            Process.Start(new ProcessStartInfo(officialPageUri.ToString()) { UseShellExecute = true });
            SetStatus("版本升级：已打开官方更新页");
        }
        catch
        {
            SetStatus("版本升级：无法打开官方更新页");
        }
        SendUiState();
    }

    private void QueueVersionUpdateCheck(bool force = false, TimeSpan? initialDelay = null, bool notifyWhenCurrent = false)
    {
        if (_previewMode || IsDisposed || _isExiting || _isPaused) return;
        // Only one check runs at a time, and overlapping calls are dropped silently, forced ones
        // included. A dropped interactive request can be replayed by
        // QueuePendingInteractiveVersionCheckIfIdle when _versionUpdateInteractivePending holds 1.
        if (Interlocked.CompareExchange(ref _versionUpdateCheckRunning, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                if (initialDelay != null && initialDelay.Value > TimeSpan.Zero)
                {
                    // The optional initial delay has no cancellation, so the pause and exit checks
                    // are made again after the check returns.
                    await Task.Delay(initialDelay.Value);
                }
                VersionUpdateInfo? info = await _versionUpdate.CheckAsync(force, CancellationToken.None);
                if (_isExiting || IsDisposed || _isPaused) return;

                // A null result means no prompt is due. NotifyVersionUpdateCurrent then uses
                // LastError to tell a failed check from being up to date.
                if (info == null)
                {
                    if (notifyWhenCurrent)
                    {
                        PostVersionUpdateUi(NotifyVersionUpdateCurrent);
                    }
                    return;
                }

                PostVersionUpdateUi(() => ShowVersionUpdatePrompt(info, force));
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _versionUpdateCheckRunning, 0);
            }
        });
    }

    private void QueuePendingInteractiveVersionCheckIfIdle()
    {
        // While a check is running, the pending flag is left as it is so a later idle call can
        // still consume it.
        if (Volatile.Read(ref _versionUpdateCheckRunning) != 0) return;
        // Exchange to 0 consumes the pending flag, so each pending interactive request is replayed
        // once, as a forced check that also reports "already current".
        if (Interlocked.Exchange(ref _versionUpdateInteractivePending, 0) != 1) return;
        QueueVersionUpdateCheck(force: true, notifyWhenCurrent: true);
    }

    private void PostVersionUpdateUi(Action action)
    {
        try
        {
            // Pause, exit and dispose state is checked again when the posted action runs, because
            // it may change between posting and running. A failure to post is ignored.
            _uiContext.Post(_ =>
            {
                if (!IsDisposed && !_isExiting && !_isPaused)
                {
                    action();
                }
            }, null);
        }
        catch
        {
        }
    }

    private void ShowVersionUpdatePrompt(VersionUpdateInfo info, bool force = false)
    {
        if (_previewMode || IsDisposed || _isExiting || _isPaused) return;
        // A non-forced prompt is skipped when this version was already installed in this session
        // or an installer run is in progress.
        if (!force && (_completedVersionUpdate == info.LatestVersion ||
                       Volatile.Read(ref _verifiedInstallerUpdateRunning) != 0))
        {
            return;
        }
        // The offer is recorded even when no UI can show it yet. The OR keeps a forced request
        // forced until a prompt is actually shown, after which the flag is reset below.
        _pendingVersionUpdate = info;
        _forceVersionUpdatePrompt |= force;
        // The prompt needs either a visible settings form with its web view ready, or this form
        // visible with its web view ready. Otherwise the offer just stays pending.
        if (!(_settingsForm != null && _settingsForm.Visible && _settingsForm.WebReady) && !(_webReady && Visible))
        {
            return;
        }

        // Each empty field of the offer falls back to a built-in value: the installer download
        // URL, the "beta" channel, a version line built from LatestVersion, and default copy text.
        string url = string.IsNullOrWhiteSpace(info.Url) ? ProductInfo.InstallerDownloadUrl : info.Url;
        string channel = string.IsNullOrWhiteSpace(info.Channel) ? "beta" : info.Channel;
        string version = string.IsNullOrWhiteSpace(info.VersionText) ? "最新版本：" + info.LatestVersion : info.VersionText;
        string copy = string.IsNullOrWhiteSpace(info.Copy) ? "新版安装包已发布，建议下载覆盖安装。" : info.Copy;
        string json = JsonSerializer.Serialize(new
        {
            promptKey = "version-update",
            version = info.LatestVersion,
            force = _forceVersionUpdatePrompt || _versionUpdate.ShouldPrompt(info.LatestVersion),
            eyebrow = "版本升级",
            title = string.IsNullOrWhiteSpace(info.Title) ? "演示云帆有新版本" : info.Title,
            copy,
            detail = $"当前版本：26.1003.1-bralefen-beta\n{version}\n更新通道：{channel}\n下载地址：{url}",
            primaryUrl = url,
            primaryText = "下载并安装",
            secondaryText = string.IsNullOrWhiteSpace(info.LaterText) ? "稍后" : info.LaterText
        });
        ExecuteUiScript($"window.SolveriaBridge && window.SolveriaBridge.showUpgradePrompt && window.SolveriaBridge.showUpgradePrompt({json});");
        _forceVersionUpdatePrompt = false;
        SendVersionUpdateState("available", "发现新版本 " + info.LatestVersion);
        SetStatus("版本升级：发现新版本 " + info.LatestVersion);
        SendUiState();
    }

    private void NotifyVersionUpdateCurrent()
    {
        if (_isExiting || _isPaused) return;
        _pendingVersionUpdate = null;
        // LastError chooses between the "current" phase and the "error" phase for the same null
        // check result.
        string? error = _versionUpdate.LastError;
        string message = string.IsNullOrWhiteSpace(error)
            ? "当前已是最新版本（26.1003.1-bralefen-beta / beta）"
            : "检查更新失败：" + error;
        SendVersionUpdateState(string.IsNullOrWhiteSpace(error) ? "current" : "error", message);
        SetStatus("检查更新：" + message);
        try
        {
            _trayIcon.ShowBalloonTip(1600, "演示云帆 PPT 插件", message, ToolTipIcon.Info);
        }
        catch
        {
        }
        SendUiState();
    }

    private void SendVersionUpdateState(string phase, string message, int? progressPercent = null)
    {
        string json = JsonSerializer.Serialize(new
        {
            phase,
            message,
            progressPercent,
            currentVersion = "26.1003.1-bralefen-beta",
            channel = "beta"
        });
        // The last state JSON is kept in _lastVersionUpdateStateJson after it is pushed to the
        // page.
        _lastVersionUpdateStateJson = json;
        ExecuteUiScript($"window.SolveriaBridge && window.SolveriaBridge.setVersionUpdateState && window.SolveriaBridge.setVersionUpdateState({json});");
    }

    private void HandleUiAction(string action, bool ctrlKey, string button)
    {
        if (_isPaused || _isExiting)
        {
            SetStatus("插件已暂停，请先恢复");
            return;
        }
        InvalidateExperimentalFeatureOpen();
        // Only a button value of "right" (case-insensitive) counts as a right click. The UI state
        // is re-sent only when a module reports that it handled the action.
        bool rightPressed = string.Equals(button, "right", StringComparison.OrdinalIgnoreCase);
        if (_modules.TryHandleUiAction(new UiActionRequest(action, ctrlKey, rightPressed)))
        {
            SendUiState();
        }
    }

    private void OpenDreaminaPanel()
    {
        ShowFeaturePanel("dreamina", focusForKeyboard: false);
        DreaminaCliClientState dreaminaState = _dreamina.GetClientState();
        // Status precedence: not installed, then checked but not connected, then connected,
        // otherwise still connecting.
        SetStatus(!dreaminaState.Installed ? "即梦服务不可用" :
            dreaminaState.ConnectionChecked && !dreaminaState.Connected ? "即梦服务连接异常" :
            dreaminaState.Connected ? "即梦服务连接成功" : "即梦服务正在连接");
        SendDreaminaState(dreaminaState);
        // A refresh starts only when the service is installed and not already busy.
        if (dreaminaState.Installed && !dreaminaState.Busy)
        {
            RunDreaminaOperation(token => _dreamina.RefreshAsync(token));
        }
    }

    private async void OpenAdaptiveTouchKeyboard()
    {
        // The generation is taken before the access check is awaited. If another open or an
        // invalidation bumps the counter meanwhile, IsExperimentalFeatureOpenCurrent fails and
        // this open is dropped.
        int requestGeneration = Interlocked.Increment(ref _experimentalFeatureOpenGeneration);
        if (!await RefreshExperimentalFeatureAccessIfRequiredAsync(
            "feature:experimental.adaptiveTouchKeyboard",
            requestGeneration,
            "触控键盘"))
        {
            return;
        }
        if (!IsExperimentalFeatureOpenCurrent(requestGeneration)) return;

        AdaptiveTouchLanClientState state = _adaptiveTouchLan.Start();
        // With no mobile page nothing is shown. With a page but no running LAN service, the panel
        // opens as a desktop preview and the status carries the LAN reason.
        if (!state.MobilePageAvailable)
        {
            SetStatus("触控键盘：" + state.Status);
            RequestUiStateRefresh();
            return;
        }
        ShowFeaturePanel("adaptiveTouchKeyboard", focusForKeyboard: true);
        SetStatus(state.Running
            ? "测试功能：自适应触控键盘已打开"
            : "触控键盘桌面预览已打开；手机局域网连接不可用：" + state.Status);
        RequestUiStateRefresh();
    }

    private async void ToggleBoundlessFromExperiment()
    {
        // Access is checked before pause state, so an account without access also has its LAN
        // session torn down.
        if (!UserPanelStateService.CanUseDeveloperFeatures(_settings.BralefenAccount))
        {
            SynchronizeDeveloperFeatureAccess();
            SetStatus("演示无界：仅限已登录且权益有效的开发者账号使用");
            return;
        }
        if (_isPaused || _isExiting || IsDisposed) return;
        // Exchange to 1 claims the toggle. While it is held, repeated clicks only get a "please
        // wait" status.
        if (Interlocked.Exchange(ref _boundlessToggleRunning, 1) != 0)
        {
            SetStatus("演示无界：正在验证内测资格，请稍候");
            return;
        }

        // The generation is only read here. InvalidateBoundlessToggle increments it, which voids
        // this request at the next check.
        int requestGeneration = Volatile.Read(ref _boundlessToggleGeneration);
        CancellationToken cancellationToken = _pauseCancellationTokenSource.Token;
        SetStatus("演示无界：正在验证内测资格");
        try
        {
            var toggleResult = await Task.Run(() =>
            {
                // These checks run inside the worker, so a pause or an invalidation between
                // queueing and running aborts before _pptFeatures is called.
                cancellationToken.ThrowIfCancellationRequested();
                if (requestGeneration != Volatile.Read(ref _boundlessToggleGeneration))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                bool ok = _pptFeatures.TryToggleBoundlessTaskPane(out string message);
                return (ok, message);
            }, cancellationToken);
            // A superseded or paused request drops its result and leaves the status to whatever
            // replaced it.
            if (!IsCurrentBoundlessToggle(requestGeneration, cancellationToken)) return;
            if (!toggleResult.ok)
            {
                SetStatus("演示无界：" + (string.IsNullOrWhiteSpace(toggleResult.message)
                    ? "未连接到 PowerPoint 加载项"
                    : toggleResult.message));
                return;
            }
            CloseSettingsWindowFromUi();
            SetStatus("演示无界：面板已打开");
        }
        catch (OperationCanceledException)
        {
            // 关闭或暂停已撤销请求；不主动关闭面板或改写恢复后的状态。
        }
        catch (Exception ex)
        {
            if (IsCurrentBoundlessToggle(requestGeneration, cancellationToken))
            {
                SetStatus("演示无界：" + ex.Message);
            }
        }
        finally
        {
            // The flag is released before the refresh, and the refresh happens only if this
            // request is still current.
            Interlocked.Exchange(ref _boundlessToggleRunning, 0);
            if (IsCurrentBoundlessToggle(requestGeneration, cancellationToken))
            {
                RequestUiStateRefresh();
            }
        }
    }

    private bool IsCurrentBoundlessToggle(int requestGeneration, CancellationToken cancellationToken)
    {
        // A request counts as current only if its token is not cancelled, the generation is
        // unchanged, and the form is not paused, exiting or disposed.
        return !cancellationToken.IsCancellationRequested &&
               requestGeneration == Volatile.Read(ref _boundlessToggleGeneration) &&
               !_isPaused && !_isExiting && !IsDisposed;
    }

    private void InvalidateBoundlessToggle()
    {
        Interlocked.Increment(ref _boundlessToggleGeneration);
    }

    private void SetAdaptiveTouchColorWheelEnabled(bool enabled)
    {
        AppSettings settings = _settings;
        // A missing appearance object is created and stored back on the settings before it is
        // changed.
        WheelAppearanceSettings appearance = settings.WheelAppearance ?? (settings.WheelAppearance = new WheelAppearanceSettings());
        appearance.AdaptiveTouchColorWheelEnabled = enabled;
        // The change is normalized and saved before it is published to the LAN clients.
        appearance.Normalize();
        _settings.Save();
        PublishAdaptiveTouchLanStateIfRunning();
    }

    private Task<string> ExecuteAdaptiveTouchCommandFromLanAsync(string command, double value, double value2, string text)
    {
        // On the UI thread the command runs inline, because posting to the same context and
        // waiting on it there would block.
        if (Environment.CurrentManagedThreadId == _uiThreadId)
        {
            return Task.FromResult(ExecuteAdaptiveTouchCommandFromLan(command, value, value2, text));
        }

        // RunContinuationsAsynchronously keeps the LAN caller's continuation from running inline
        // on the UI thread inside TrySetResult.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _uiContext.Post(_ =>
        {
            try
            {
                completion.TrySetResult(ExecuteAdaptiveTouchCommandFromLan(command, value, value2, text));
            }
            catch (Exception ex)
            {
                // Exceptions from the command are handed to the awaiting LAN caller through the
                // task instead of being thrown on the UI thread.
                completion.TrySetException(ex);
            }
        }, null);
        return completion.Task;
    }

    private string ExecuteAdaptiveTouchCommandFromLan(string command, double value, double value2, string text)
    {
        if (!UserPanelStateService.CanUseDeveloperFeatures(_settings.BralefenAccount))
        {
            SynchronizeDeveloperFeatureAccess();
            return "需要服务器验证的 experimental 测试资格，请到账户与服务刷新资格";
        }
        if (_isExiting || _isPaused) return "演示云帆当前不可用";
        string message = _adaptiveTouchKeyboard.Execute(command, value, value2, text);
        // For commands whose refresh is deferred, neither the status nor the UI state is touched
        // here. For all others a non-empty message becomes the status.
        if (!AdaptiveTouchKeyboardService.ShouldDeferStateRefresh(command))
        {
            if (!string.IsNullOrEmpty(message))
            {
                SetStatus("手机触控：" + message);
            }
            RequestUiStateRefresh();
        }
        return message;
    }

    private bool IsAdaptiveTouchKeyboardVisible()
    {
        return _featurePanels.TryGetValue("adaptiveTouchKeyboard", out FeaturePanelForm? panel) &&
               panel != null && !panel.IsDisposed && panel.Visible;
    }

    private void SynchronizeDeveloperFeatureAccess()
    {
        if (UserPanelStateService.CanUseDeveloperFeatures(_settings.BralefenAccount)) return;

        // The service is detached from the field before it is disposed, so other code sees null
        // rather than a disposed instance. Dispose errors are ignored, and the cached keyboard
        // state is cleared.
        if (_adaptiveTouchLanStateTimer.Enabled) _adaptiveTouchLanStateTimer.Stop();
        AdaptiveTouchLanService? lan = _adaptiveTouchLanValue;
        _adaptiveTouchLanValue = null;
        try { lan?.Dispose(); } catch { }
        _lastAdaptiveTouchKeyboardState = null;

        // Panel teardown runs only when the panel exists, is not disposed, and is either visible
        // or open for PowerPoint.
        if (!_featurePanels.TryGetValue("adaptiveTouchKeyboard", out FeaturePanelForm? panel) || panel == null || panel.IsDisposed ||
            (!panel.Visible && !panel.IsOpenForPowerPoint))
        {
            return;
        }
        try { panel.DeactivateSessionSurface(); } catch { }
        SetWheelInteractionSuppressedByFeaturePanel(false);
        // In session mode the host is told the surface closed, at most once through
        // NotifySessionSurfaceClosed.
        if (_sessionMode) NotifySessionSurfaceClosed();
    }

    private void HandleAdaptiveTouchLanStateChanged()
    {
        if (IsDisposed || _isExiting) return;
        // LAN callbacks can arrive on other threads, so the handler re-enters itself on the UI
        // thread through BeginInvoke.
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(HandleAdaptiveTouchLanStateChanged)); } catch { }
            return;
        }
        if (!UserPanelStateService.CanUseDeveloperFeatures(_settings.BralefenAccount))
        {
            SynchronizeDeveloperFeatureAccess();
            RequestUiStateRefresh();
            return;
        }
        // The publish timer runs only while session mode holds, the add-in is not paused and the
        // LAN service is running. In every other case it is stopped.
        bool sessionOwnsRunningLan = _sessionMode && !_isPaused && _adaptiveTouchLanValue?.Running == true;
        if (sessionOwnsRunningLan)
        {
            if (!_adaptiveTouchLanStateTimer.Enabled) _adaptiveTouchLanStateTimer.Start();
            PublishAdaptiveTouchLanStateIfRunning();
        }
        else if (_adaptiveTouchLanStateTimer.Enabled)
        {
            _adaptiveTouchLanStateTimer.Stop();
        }
        RequestUiStateRefresh();
    }

    private void PublishAdaptiveTouchLanStateIfRunning()
    {
        if (!UserPanelStateService.CanUseDeveloperFeatures(_settings.BralefenAccount))
        {
            SynchronizeDeveloperFeatureAccess();
            return;
        }
        if (_adaptiveTouchLanValue?.Running != true) return;
        // During an active continuous gesture the state is not captured or published unless
        // TryExpireContinuousGesture ends the gesture.
        if (_adaptiveTouchKeyboardValue?.InteractionActive == true &&
            !_adaptiveTouchKeyboardValue.TryExpireContinuousGesture())
        {
            return;
        }
        var state = _adaptiveTouchKeyboard.CaptureState();
        _lastAdaptiveTouchKeyboardState = state;
        _adaptiveTouchLanValue.PublishState(state);
    }

    private AdaptiveTouchKeyboardState? CaptureAdaptiveTouchStateForUi()
    {
        // In the same gesture case the UI gets the last cached state instead of a fresh capture.
        if (_adaptiveTouchKeyboardValue?.InteractionActive == true &&
            !_adaptiveTouchKeyboardValue.TryExpireContinuousGesture())
        {
            return _lastAdaptiveTouchKeyboardState;
        }
        var state = _adaptiveTouchKeyboard.CaptureState();
        _lastAdaptiveTouchKeyboardState = state;
        return state;
    }

    private void OpenImageTextExtractPanel()
    {
        ShowFeaturePanel("ocr", focusForKeyboard: false);
        bool requestedPowerPointConnection = EnsurePowerPointReady("图文提取", false);
        // Whether a PowerPoint connection was requested is passed to the OCR service, and the
        // style context is refreshed only in that case.
        BaiduOcrClientState ocrState = _baiduOcr.UpdatePowerPointConnection(requestedPowerPointConnection);
        if (requestedPowerPointConnection) RefreshImageTextStyleContext();
        SetStatus(ocrState.Configured ? "图文提取：面板已打开" : "图文提取：服务暂不可用");
        SendUiState();
    }

    private void OpenBackgroundRemovalPanel()
    {
        ShowFeaturePanel("backgroundRemoval", focusForKeyboard: false);
        BackgroundRemovalClientState backgroundState = _backgroundRemoval.GetClientState();
        SetStatus(backgroundState.Available ? "通用扣图：面板已打开" : "通用扣图：请先登录");
        SendUiState();
    }

    private void OpenImageEffectsPanel()
    {
        ShowFeaturePanel("imageEffects", focusForKeyboard: false);
        // A source that is already loaded is reused, and the status says whether it came from a
        // background-removal result.
        if (_imageEffects.HasLoadedSource)
        {
            SetStatus(_imageEffectsHasSyncedBackgroundResult ? "图片处理：已载入通用扣图透明结果" : "图片处理：当前图片已载入");
            SendImageEffectsState();
            return;
        }

        SetStatus("图片处理：正在读取选中图片");
        LoadImageEffectsSelection();
    }

    private void OpenMaterialExpress()
    {
        var account = _settings.BralefenAccount;
        // The account is normalized before SignedIn is read. Without sign-in, session mode routes
        // the user to the settings panel.
        account.Normalize();
        if (!account.SignedIn)
        {
            SetStatus("素材快递：请先登录云帆账号");
            if (_sessionMode) ShowSettingsPanelFromTray();
            return;
        }
        // The flag keeps the Opened and Closed handlers from being attached more than once.
        if (_sessionMode && !_materialExpressCloseSubscribed)
        {
            _materialExpressCloseSubscribed = true;
            AlvoMex.Transfer.App.MaterialExpressFeature.Opened += HandleMaterialExpressOpened;
            AlvoMex.Transfer.App.MaterialExpressFeature.Closed += HandleMaterialExpressClosed;
        }
        try
        {
            AlvoMex.Transfer.App.MaterialExpressFeature.Open(
                new AlvoMex.Transfer.App.MaterialExpressAccount(
                    account.SessionToken, account.AccountId, account.Email, account.UserName));
        }
        catch (Exception ex)
        {
            SetStatus("素材快递：启动失败：" + ex.GetBaseException().Message);
            if (_sessionMode) ShowSettingsPanelFromTray();
            return;
        }

        SetStatus("测试功能：素材快递已打开");
    }

    private void HandleMaterialExpressOpened(object? sender, EventArgs e)
    {
        if (!_sessionMode || _isExiting) return;
        BeginOnUiThread(() => SessionSurfaceReady?.Invoke(this, EventArgs.Empty));
    }

    private void HandleMaterialExpressClosed(object? sender, EventArgs e) => NotifySessionSurfaceClosed();

    private void NotifySessionSurfaceClosed()
    {
        // The Exchange lets the closed event fire at most once while _sessionSurfaceCloseNotified
        // stays 1.
        if (!_sessionMode || _isExiting || Interlocked.Exchange(ref _sessionSurfaceCloseNotified, 1) != 0) return;
        BeginOnUiThread(() => SessionSurfaceClosed?.Invoke(this, EventArgs.Empty));
    }

    private void CloseSettingsWindowFromUi()
    {
        InvalidateExperimentalFeatureOpen();
        // In session mode the host is notified instead of hiding the settings form.
        if (_sessionMode)
        {
            NotifySessionSurfaceClosed();
            return;
        }

        try { _settingsForm?.Hide(); } catch { }
    }

    private void MinimizeSettingsWindowFromUi()
    {
        try
        {
            if (_settingsForm != null && !_settingsForm.IsDisposed)
            {
                _settingsForm.WindowState = FormWindowState.Minimized;
            }
        }
        catch
        {
        }
    }

    private async void LoadImageEffectsSelection()
    {
        // The previous session is cleared first, so any failed step below leaves no old source or
        // placement behind.
        ClearImageEffectsSession();
        if (!EnsurePowerPointReady("图片处理", true))
        {
            _imageEffects.ReportError("未连接到 PowerPoint");
            return;
        }

        PptImageExportResult export = _pptFeatures.ExportSelectedPictureAsImage(_imageEffects.TempDirectory);
        // Loading goes on only with exactly one selected object, no export error and exactly one
        // exported file.
        if (export.SelectedObjects == 0)
        {
            _imageEffects.ReportError("请先在 PPT 中选中一张图片");
            return;
        }
        if (export.SelectedObjects != 1)
        {
            _imageEffects.ReportError("图片处理暂时只支持一次处理一张图片");
            return;
        }
        if (!string.IsNullOrWhiteSpace(export.Error) || export.Files.Count != 1)
        {
            _imageEffects.ReportError(string.IsNullOrWhiteSpace(export.Error) ? "无法加载所选图片" : "无法加载所选图片：" + export.Error);
            return;
        }

        PptPicturePlacement livePlacement = _pptFeatures.CapturePicturePlacement();
        // The placement snapshot is taken with the crop-offset and crop-geometry flags cleared.
        livePlacement.HasCropOffsets = false;
        livePlacement.HasCropGeometry = false;
        _imageEffectsPlacement = livePlacement.SnapshotForInsert();
        await _imageEffects.LoadSourceAsync(export.Files[0]);
    }

    private async void OpenImageEffectsPng()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "打开 PNG 图片",
            Filter = "PNG 图片|*.png",
            DefaultExt = "png",
            Multiselect = false,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // Avoid retaining shape-level objects when switching from PPT selection to a standalone PNG.
        ClearImageEffectsSession();
        // A standalone PNG gets an empty placement, since it has no shape on the slide.
        _imageEffectsPlacement = new PptPicturePlacement();
        if (await _imageEffects.ImportSourceAsync(dialog.FileName, Path.GetFileName(dialog.FileName), ImageEffectParameters.Default))
        {
            _imageEffects.ReportStatus("PNG 已载入，可继续调色、蒙版处理或加载到本页");
        }
    }

    private void ClearImageEffectsSession()
    {
        _imageEffectsPlacement = null;
        _imageEffectsHasSyncedBackgroundResult = false;
        _imageEffectsValue?.ClearSession();
    }

    private async void RemoveBackgroundFromImageEffects()
    {
        if (!_imageEffects.TryGetCurrentProcessSource(out string? sourcePath, out string? error))
        {
            _imageEffects.ReportError(error ?? "当前没有可抠图的图片");
            return;
        }

        BackgroundRemovalClientState backgroundState = _backgroundRemoval.GetClientState();
        if (!backgroundState.Available)
        {
            _imageEffects.ReportError("请先登录账户后再进行抠图");
            return;
        }
        if (backgroundState.Busy || backgroundState.AuthorizationInProgress)
        {
            _imageEffects.ReportError("已有抠图任务正在处理，请稍候");
            return;
        }

        // The session panel's switch keeps the image-effects session (picture, place): the cut-out comes back into it.
        _imageEffectsHandingOver = true;
        OpenBackgroundRemovalPanel();
        _imageEffectsHandingOver = false;
        _imageEffects.ReportStatus("正在交给专用抠图服务处理");
        // The job is marked as a repeat when the input matches the signature of the last completed
        // background removal.
        bool repeat = _imageEffects.InputMatchesLastCompletedBackgroundRemovalSignature();
        await _backgroundRemoval.ProcessFileAsync(sourcePath, removeAfterSuccess: true, repeat);
    }

    private async void PreviewImageEffects(JsonElement root)
    {
        // The JSON root is turned into ImageEffectParameters before the preview is awaited.
        await _imageEffects.PreviewAsync(ImageEffectParameters.FromJson(root));
    }
}
}
