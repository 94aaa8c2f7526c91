/*
 * Connects the animation timeline and animation library web panels to PowerPoint add-in calls and
 * to a saved preset store. Handlers that need PowerPoint go through RunAnimationTimelineRpcAsync,
 * which queues calls behind a gate, runs them on the thread pool and returns a fallback result on
 * shutdown or failure. Handlers for saved presets call _animationLibrary directly. After each
 * awaited call the form checks again that it can publish. Results are then serialized to JSON,
 * pushed into the visible panel through guarded bridge script calls, and repeated in the status
 * bar. The rest of the file is lazily created services and tray menu items.
 */
using System.Diagnostics;
using System.Text.Json;
using AlvoMex.Presentation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyvaRix.Forms;
using SyvaRix.Models;
using SyvaRix.Services;
using SyvaRix.Session;
using SyvaRix.Utilities;
using Drawing = System.Drawing;

namespace SyvaRix;

public sealed partial class MainForm : DisplayAwareForm
{
    /// <summary>
    /// Forwards previewMode and fixes the remaining arguments to false, false,
    /// CancellationToken.None and the PowerPoint host kind.
    /// </summary>
    public MainForm(bool previewMode = false)
        : this(previewMode, false, false, CancellationToken.None, PresentationHostKind.PowerPoint)
    {
    }

    /// <summary>
    /// Removes the requested effects through the add-in. The fallback carries a "not responding"
    /// error, so a skipped or failed call still reaches the timeline panel and status bar as a
    /// failure.
    /// </summary>
    private async void DeleteSelectedAnimations(AnimationTimelineEffectSelectionRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync(
            "delete",
            () => _pptFeatures.DeleteAnimationTimelineEffects(request),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        // The form may have started exiting or been disposed while the call was awaited, so the
        // result is dropped rather than pushed into a closing UI.
        if (!CanPublishAnimationTimelineResult())
        {
            return;
        }
        SendAnimationTimelineMutation(result);
        SetStatus(result.Success ? "动画时间轴：已删除所选动画，幻灯片对象保持不变" : "动画时间轴：" + result.Error);
    }

    /// <summary>
    /// Reads animations across open presentations. The status text is set before the await so the
    /// user sees the scan is running while it waits on the gate and the add-in.
    /// </summary>
    private async void ScanDocumentAnimationLibrary()
    {
        SetStatus("已打开 PPT 动画：正在跨文件限量读取（最多 1.5 秒）");
        var state = await RunAnimationTimelineRpcAsync(
            "library_scan",
            _pptFeatures.ScanDocumentAnimationLibrary,
            new AnimationDocumentLibraryState { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult())
        {
            return;
        }
        // The scan result goes to the library panel, not the timeline panel.
        SendDocumentAnimationLibraryState(state);
        // On success the status reports the scanned file count, total effects and duplicate group
        // count taken from the returned state.
        SetStatus(state.Success
            ? $"已打开 PPT 动画：从 {state.ScannedPresentationCount} 个文件读取 {state.TotalEffects} 个动画，识别 {state.DuplicateGroupCount} 组重复"
            : "已打开 PPT 动画：" + state.Error);
    }

    /// <summary>
    /// The mode is normalized once so the add-in call and the label use the same value. Only
    /// "append" gets the append label; any other normalized value is labelled as overwrite.
    /// </summary>
    private async void ApplyAnimationLibraryPreset(AnimationLibraryPreset preset, string applyMode)
    {
        var normalizedMode = AnimationLibraryApplyModes.Normalize(applyMode);
        var modeLabel = normalizedMode == "append" ? "叠加" : "覆盖";
        var result = await RunAnimationTimelineRpcAsync(
            "library_apply",
            () => _pptFeatures.ApplyAnimationPreset(preset, normalizedMode),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult())
        {
            return;
        }
        // One apply updates two panels: the new timeline state goes to the timeline panel and a
        // short result message goes to the library panel.
        SendAnimationTimelineMutation(result);
        SendAnimationLibraryStatus(result.Success, result.Success ? "已" + modeLabel + "应用到选中对象" : result.Error);
        SetStatus(result.Success ? "动画库：已" + modeLabel + "应用到选中对象" : "动画库：" + result.Error);
    }

    /// <summary>
    /// Saved preset operations run synchronously on the UI thread. They call _animationLibrary
    /// directly rather than the PowerPoint RPC gate.
    /// </summary>
    private void SaveAnimationLibraryPreset(AnimationLibraryPreset preset)
    {
        var result = _animationLibrary.Save(preset);
        SendSavedAnimationLibraryMutation(result);
        // On success the store's own message is preferred. A blank message falls back to a generic
        // "saved" text.
        SetStatus(result.Success ? (string.IsNullOrWhiteSpace(result.Message) ? "动画库：已保存" : result.Message) : "动画库：" + result.Error);
    }

    private void RenameAnimationLibraryPreset(string id, string name)
    {
        var result = _animationLibrary.Rename(id, name);
        SendSavedAnimationLibraryMutation(result);
        SetStatus(result.Success ? "动画库：已重命名" : "动画库：" + result.Error);
    }

    private void DeleteAnimationLibraryPresets(List<string> ids)
    {
        var result = _animationLibrary.Delete(ids);
        SendSavedAnimationLibraryMutation(result);
        // Unlike rename, the success text here comes from result.Message, so the store decides how
        // a delete is described, such as how many presets were removed.
        SetStatus(result.Success ? "动画库：" + result.Message : "动画库：" + result.Error);
    }

    private async void OpenAnimationSamplePresentation()
    {
        // The sample is looked for first under Assets/Samples next to the executable.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Samples", "BraleFen-Animation-Library-Sample.pptx");
        if (!File.Exists(path))
        {
            // Fallback: the same relative path three directories above the base directory. This
            // path is not checked for existence and is handed to the add-in either way.
            path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "Assets", "Samples", "BraleFen-Animation-Library-Sample.pptx"));
        }
        var result = await RunAnimationTimelineRpcAsync(
            "sample_open",
            () => _pptFeatures.OpenAnimationSamplePresentation(path),
            new AnimationTimelineCommandResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult())
        {
            return;
        }
        // The "sampleOpen" command tag lets the timeline panel tell this result apart from other
        // command results.
        SendAnimationTimelineCommand(result, "sampleOpen");
        SendAnimationLibraryStatus(result.Success, result.Success ? result.Message : result.Error);
        SetStatus(result.Success ? result.Message : "动画示例：" + result.Error);
    }

    private void SendSavedAnimationLibraryState()
    {
        // The state is loaded before the panel check, so the store is read even when no panel will
        // receive it.
        var state = _animationLibrary.Load();
        if (AnimationLibraryPanel() is not { } panel || !panel.WebReady)
        {
            return;
        }
        // The JSON text is spliced in as the call argument without quoting. This works because a
        // JSON object is also a valid JavaScript expression. The && chain makes the script a no-op
        // if the bridge or its function is not defined yet.
        var json = JsonSerializer.Serialize(state);
        panel.ExecuteUiScript(
            "window.SolveriaBridge && window.SolveriaBridge.setSavedAnimationLibraryState && window.SolveriaBridge.setSavedAnimationLibraryState(" + json + ");");
    }

    private void SendSavedAnimationLibraryMutation(AnimationSavedLibraryMutationResult result)
    {
        if (AnimationLibraryPanel() is not { } panel || !panel.WebReady)
        {
            return;
        }
        var json = JsonSerializer.Serialize(result);
        panel.ExecuteUiScript(
            "window.SolveriaBridge && window.SolveriaBridge.applySavedAnimationLibraryMutation && window.SolveriaBridge.applySavedAnimationLibraryMutation(" + json + ");");
    }

    private void SendDocumentAnimationLibraryState(AnimationDocumentLibraryState state)
    {
        if (AnimationLibraryPanel() is not { } panel || !panel.WebReady)
        {
            return;
        }
        var json = JsonSerializer.Serialize(state);
        panel.ExecuteUiScript(
            "window.SolveriaBridge && window.SolveriaBridge.setDocumentAnimationLibraryState && window.SolveriaBridge.setDocumentAnimationLibraryState(" + json + ");");
    }

    /// <summary>
    /// A blank message is replaced with a generic completed or failed text chosen by success, so
    /// the panel never shows an empty status.
    /// </summary>
    private void SendAnimationLibraryStatus(bool success, string message)
    {
        if (AnimationLibraryPanel() is not { } panel || !panel.WebReady)
        {
            return;
        }
        var json = JsonSerializer.Serialize(new
        {
            success,
            message = string.IsNullOrWhiteSpace(message) ? (success ? "操作完成" : "操作失败") : message,
        });
        panel.ExecuteUiScript(
            "window.SolveriaBridge && window.SolveriaBridge.setAnimationLibraryStatus && window.SolveriaBridge.setAnimationLibraryStatus(" + json + ");");
    }
    /// <summary>
    /// Projects the result onto lowercase JSON keys and passes quiet through to the page. Every
    /// caller in this file uses the default false.
    /// </summary>
    private void SendAnimationTimelineMutation(AnimationTimelineMutationResult result, bool quiet = false)
    {
        if (AnimationTimelinePanel() is not { } panel || !panel.WebReady)
        {
            return;
        }
        var json = JsonSerializer.Serialize(new
        {
            success = result.Success,
            error = result.Error,
            state = result.State,
            quiet,
        });
        panel.ExecuteUiScript(
            "window.SolveriaBridge && window.SolveriaBridge.applyAnimationTimelineMutation && window.SolveriaBridge.applyAnimationTimelineMutation(" + json + ");");
    }

    /// <summary>
    /// Serializes the layer result object as-is, so the page receives its property names as
    /// System.Text.Json writes them.
    /// </summary>
    private void SendAnimationTimelineLayerMutation(AnimationTimelineLayerMutationResult result)
    {
        if (AnimationTimelinePanel() is not { } panel || !panel.WebReady)
        {
            return;
        }
        var json = JsonSerializer.Serialize(result);
        panel.ExecuteUiScript(
            "window.SolveriaBridge && window.SolveriaBridge.applyAnimationTimelineLayerMutation && window.SolveriaBridge.applyAnimationTimelineLayerMutation(" + json + ");");
    }

    /// <summary>
    /// The payload has the same shape as SendAnimationTimelineCommand. Only the bridge function
    /// differs, so layer commands and general commands reach separate handlers in the page.
    /// </summary>
    private void SendAnimationTimelineLayerCommand(AnimationTimelineCommandResult result, string command)
    {
        if (AnimationTimelinePanel() is not { } panel || !panel.WebReady)
        {
            return;
        }
        var json = JsonSerializer.Serialize(new
        {
            success = result.Success,
            error = result.Error,
            message = result.Message,
            refreshAfterMilliseconds = result.RefreshAfterMilliseconds,
            command,
        });
        panel.ExecuteUiScript(
            "window.SolveriaBridge && window.SolveriaBridge.setAnimationTimelineLayerCommandResult && window.SolveriaBridge.setAnimationTimelineLayerCommandResult(" + json + ");");
    }

    private void SendAnimationTimelineCommand(AnimationTimelineCommandResult result, string command)
    {
        if (AnimationTimelinePanel() is not { } panel || !panel.WebReady)
        {
            return;
        }
        var json = JsonSerializer.Serialize(new
        {
            success = result.Success,
            error = result.Error,
            message = result.Message,
            refreshAfterMilliseconds = result.RefreshAfterMilliseconds,
            command,
        });
        panel.ExecuteUiScript(
            "window.SolveriaBridge && window.SolveriaBridge.setAnimationTimelineCommandResult && window.SolveriaBridge.setAnimationTimelineCommandResult(" + json + ");");
    }

    /// <summary>
    /// Shared wrapper for add-in calls. It returns the action's result, or fallback when the form
    /// is exiting or disposed or the action throws. Because of this, callers never see an exception
    /// from the action itself.
    /// </summary>
    private async Task<T> RunAnimationTimelineRpcAsync<T>(
        string operation,
        Func<T> action,
        T fallback)
    {
        // Early exit before waiting, so no new call joins the queue once shutdown has begun.
        if (_isExiting || IsDisposed)
        {
            return fallback;
        }

        // ConfigureAwait(true) resumes on the captured context, normally the UI thread, so the
        // state checks and the caller's later panel updates stay on the form's thread.
        await _animationTimelineRpcGate.WaitAsync().ConfigureAwait(true);
        var started = Stopwatch.GetTimestamp();
        try
        {
            // Checked again because the wait on the gate may have lasted while the form began
            // closing.
            if (_isExiting || IsDisposed)
            {
                return fallback;
            }

            // Task.Run moves the potentially slow add-in call off the UI thread while the gate is
            // held.
            var result = await Task.Run(action).ConfigureAwait(true);
            var elapsed = Stopwatch.GetElapsedTime(started);
            // Only slow calls are logged. For example, a call taking 420 ms is written and one
            // taking 200 ms is not.
            if (elapsed >= TimeSpan.FromMilliseconds(350))
            {
                SessionDiagnostics.Write($"timelineRpc=completed operation={operation} elapsedMs={elapsed.TotalMilliseconds:0} thread={Environment.CurrentManagedThreadId}");
            }
            return result;
        }
        catch (Exception ex)
        {
            // The HResult is printed as eight hex digits, so -2147467259 appears as 0x80004005.
            SessionDiagnostics.Write($"timelineRpc=failed operation={operation} exception={ex.GetType().Name} hresult=0x{ex.HResult:X8}");
            return fallback;
        }
        finally
        {
            // Release sits in finally, so the early fallback return, an exception and a normal
            // return all free the gate for the next queued call.
            _animationTimelineRpcGate.Release();
        }
    }

    private bool CanPublishAnimationTimelineResult()
    {
        // Checked after each await, since the state read before the RPC may be stale by the time
        // it returns.
        return !_isExiting && !IsDisposed;
    }

    private FeaturePanelForm? AnimationTimelinePanel()
    {
        // Returns the "timeline" panel only when it exists, is not disposed and is visible. Hidden
        // panels therefore receive no updates, and every Send method skips its work.
        return _featurePanels.TryGetValue("timeline", out var panel) && !panel.IsDisposed && panel.Visible ? panel : null;
    }

    private FeaturePanelForm? AnimationLibraryPanel()
    {
        return _featurePanels.TryGetValue("animationLibrary", out var panel) && !panel.IsDisposed && panel.Visible ? panel : null;
    }

    /// <summary>
    /// Each property below creates its object on first read through ??= and caches it in its
    /// backing field. The touch colour wheel flag defaults to true when the appearance settings are
    /// null.
    /// </summary>
    private AdaptiveTouchKeyboardService _adaptiveTouchKeyboard => _adaptiveTouchKeyboardValue ??= new(
        _ppt,
        () => _settings.WheelAppearance?.AdaptiveTouchColorWheelEnabled ?? true);
    private AdaptiveTouchLanService _adaptiveTouchLan => _adaptiveTouchLanValue ??= new(ExecuteAdaptiveTouchCommandFromLanAsync, HandleAdaptiveTouchLanStateChanged);
    private KeyboardHookService _hook => _hookValue ??= CreateKeyboardHook();
    private KScaleSession _scale => _scaleValue ??= new KScaleSession(_ppt);
    private BralefenAccountService _account => _accountValue ??= new BralefenAccountService(_settings, RequestSettingsSave);
    /// <summary>
    /// Depends on _account, so the first read of telemetry also creates the account service.
    /// </summary>
    private OperationTelemetryService _operationTelemetry => _operationTelemetryValue ??= new OperationTelemetryService(_account.UploadOperationDiagnosticsAsync);
    private DreaminaCliService _dreamina => _dreaminaValue ??= CreateDreaminaService();
    private BaiduOcrService _baiduOcr => _baiduOcrValue ??= CreateBaiduOcrService();
    private BackgroundRemovalService _backgroundRemoval => _backgroundRemovalValue ??= CreateBackgroundRemovalService();
    private ImageEffectsService _imageEffects => _imageEffectsValue ??= CreateImageEffectsService();
    private VersionUpdateService _versionUpdate => _versionUpdateValue ??= VersionUpdateService.Current;
    private VerifiedInstallerUpdateService _verifiedInstallerUpdate => _verifiedInstallerUpdateValue ??= new VerifiedInstallerUpdateService();
    private MouseWheelHookService _wheelHook => _wheelHookValue ??= CreateWheelHook();
    private ShellShortcutBridgeServer _shellShortcutBridge => _shellShortcutBridgeValue ??= CreateShellShortcutBridge();
    /// <summary>
    /// Tray icon, menu and menu items are also built lazily. Their visible captions are fixed here.
    /// </summary>
    private ShortcutToastForm _shortcutToast => _shortcutToastValue ??= new();
    private NotifyIcon _trayIcon => _trayIconValue ??= new NotifyIcon();
    private ContextMenuStrip _trayMenu => _trayMenuValue ??= new ContextMenuStrip();
    private ToolStripMenuItem _showMainPanelMenuItem => _showMainPanelMenuItemValue ??= new ToolStripMenuItem("打开演示云帆");
    private ToolStripMenuItem _showPptPanelMenuItem => _showPptPanelMenuItemValue ??= new ToolStripMenuItem("打开 PPT 插件面板");
    private ToolStripMenuItem _altTakeoverMenuItem => _altTakeoverMenuItemValue ??= new ToolStripMenuItem("屏蔽 PowerPoint Alt 菜单");
    private ToolStripMenuItem _shortcutDisabledMenuItem => _shortcutDisabledMenuItemValue ??= new ToolStripMenuItem("禁用快捷键");
    private ToolStripMenuItem _wheelAlwaysVisibleMenuItem => _wheelAlwaysVisibleMenuItemValue ??= new ToolStripMenuItem("扇区常显");
    private ToolStripMenuItem _connectionCheckMenuItem => _connectionCheckMenuItemValue ??= new ToolStripMenuItem("连接检查");
    private ToolStripMenuItem _checkUpdateMenuItem => _checkUpdateMenuItemValue ??= new ToolStripMenuItem("检查更新");
    private ToolStripMenuItem _restartRingMenuItem => _restartRingMenuItemValue ??= new ToolStripMenuItem("重启无界圆环");
    private ToolStripMenuItem _restartPluginMenuItem => _restartPluginMenuItemValue ??= new ToolStripMenuItem("重启演示云帆");
    private ToolStripMenuItem _pauseMenuItem => _pauseMenuItemValue ??= new ToolStripMenuItem("暂停插件");
    private WebView2 _webView => _webViewValue ??= new WebView2();
}
