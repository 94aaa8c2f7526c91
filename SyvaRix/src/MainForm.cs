/*
 * Implements the animation timeline and animation library side panels of the main form by relaying
 * each panel request to the PowerPoint feature bridge and pushing the results back into the
 * panel's web page. Every timeline operation follows the same path: it awaits
 * RunAnimationTimelineRpcAsync with an operation name, the bridge call and a default result whose
 * Error says the PowerPoint add-in is not responding. It then checks
 * CanPublishAnimationTimelineResult, forwards the result to the panel as JSON through a
 * SolveriaBridge script call, and writes a status line. Full-state refreshes are versioned by a
 * shared counter so that a slower, older refresh cannot overwrite a newer one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using AlvoMex.Presentation;
using AlvoMex.Shared;
using Microsoft.Web.WebView2.WinForms;
using SyvaRix.Forms;
using SyvaRix.Models;
using SyvaRix.Modules;
using SyvaRix.Services;
using SyvaRix.Utilities;

namespace SyvaRix;

public sealed partial class MainForm : DisplayAwareForm
{
    private readonly SemaphoreSlim _animationTimelineRpcGate;
    /// <summary>
    /// Version counter for full timeline refreshes: each refresh takes the next value, and a result
    /// is published only if no later refresh has started while its RPC was in flight.
    /// </summary>
    private int _animationTimelineRefreshGeneration;
    private const string ProductDisplayName = "演示云帆";
    /// <summary>
    /// Full shell size in pixels; the mini shell below is a much smaller variant of 216 by 104.
    /// </summary>
    private const int ShellWidth = 777;
    private const int ShellHeight = 388;
    private const int MiniShellWidth = 216;
    private const int MiniShellHeight = 104;
    private const int FloatingPopupPaddingX = 360;
    private const int FloatingPopupPaddingY = 220;
    private const int CornerRadius = 12;
    /// <summary>
    /// Limits for fitting the main panel on screen: a 32-pixel margin and at most 90% of the screen
    /// width and 82% of its height, so a 1920 by 1080 screen caps it near 1728 by 885.
    /// </summary>
    private const double MainPanelScreenMargin = 32d;
    private const double MainPanelMaxWidthShare = 0.9;
    private const double MainPanelMaxHeightShare = 0.82;
    private const int ScaleOrbitStepDegrees = 6;
    private const int ScaleFineStepPercent = 1;
    /// <summary>
    /// Standard Windows logical DPI, the base for turning the pixel sizes above into scale factors.
    /// </summary>
    private const double DesignDpi = 96d;
    private const string EfficiencyPanelTab = "efficiency";
    /// <summary>
    /// Win32 extended window style bits for a tool window and for a window that does not take
    /// activation when shown.
    /// </summary>
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;
    private const int FullScaleRingHitInset = 0;
    private const int FullScaleHitSize = 116;
    private int _scaleRingVisualOuterRadius;
    private int _scaleRingVisualInnerRadius;
    private const int WheelEnvelopeMargin = 12;
    /// <summary>
    /// Twelve segments of 30 degrees each make up the full 360-degree wheel.
    /// </summary>
    private const int WheelSegmentCount = 12;
    private const float WheelSegmentDegrees = 30f;
    private float _wheelAngularGapDegrees;
    /// <summary>
    /// Minus 90 degrees points straight up in screen coordinates, where y grows downward, so the
    /// first segment is centred at the top of the wheel.
    /// </summary>
    private const float WheelTopCenterAngleDegrees = -90f;
    private int _wheelMainInnerRadius;
    private int _wheelMainOuterRadius;
    private readonly AppSettings _settings;
    private readonly PresentationHostKind _hostKind;
    private readonly int _hostProcessId;
    private readonly PresentationHostProfile _hostProfile;
    private readonly PowerPointService _ppt;
    private int _boundlessToggleRunning;
    private int _boundlessToggleGeneration;
    private AdaptiveTouchKeyboardService _adaptiveTouchKeyboardValue;
    private AdaptiveTouchKeyboardState _lastAdaptiveTouchKeyboardState;
    private AdaptiveTouchLanService _adaptiveTouchLanValue;
    private readonly PowerPointFeatureBridgeClient _pptFeatures;
    private readonly AnimationLibraryStore _animationLibrary;
    private readonly FeatureActivationService _activation;
    private readonly ShortcutManager _shortcuts;
    private KeyboardHookService _hookValue;
    private KScaleSession _scaleValue;
    private readonly FeatureAccessService _featureAccess;
    private BralefenAccountService _accountValue;
    private OperationTelemetryService _operationTelemetryValue;
    private DreaminaCliService _dreaminaValue;
    private readonly object _dreaminaTaskSync;
    private readonly Queue<DreaminaGenerationJob> _dreaminaTaskQueue;
    private readonly List<DreaminaTaskEntry> _dreaminaTasks;
    private int _dreaminaTaskWorkerActive;
    private string _dreaminaInputSourceLabel;
    private BaiduOcrService _baiduOcrValue;
    private CancellationTokenSource _ocrCancellationTokenSource;
    private ThemeFontDefaults _ocrThemeFonts;
    private Dictionary<int, int> _ocrThemeColors;
    private string[] _ocrFontChoices;
    private bool _ocrStyleContextLoaded;
    private string _ocrStyleContextError;
    private BackgroundRemovalService _backgroundRemovalValue;
    private ImageEffectsService _imageEffectsValue;
    private PptPicturePlacement _imageEffectsPlacement;
    private bool _imageEffectsHasSyncedBackgroundResult;
    private bool _imageEffectsHandingOver;
    private VersionUpdateService _versionUpdateValue;
    private VerifiedInstallerUpdateService _verifiedInstallerUpdateValue;
    private readonly UserPanelStateService _userPanel;
    private MouseWheelHookService _wheelHookValue;
    private readonly TorbetraAddInBridgeClient _addInBridge;
    private ShellShortcutBridgeServer _shellShortcutBridgeValue;
    private ShortcutToastForm _shortcutToastValue;
    private ScreenColorPickerForm _screenColorPickerValue;
    private NotifyIcon _trayIconValue;
    private ContextMenuStrip _trayMenuValue;
    private ToolStripMenuItem _showMainPanelMenuItemValue;
    private ToolStripMenuItem _showPptPanelMenuItemValue;
    private ToolStripMenuItem _altTakeoverMenuItemValue;
    private ToolStripMenuItem _shortcutDisabledMenuItemValue;
    private ToolStripMenuItem _wheelAlwaysVisibleMenuItemValue;
    private ToolStripMenuItem _connectionCheckMenuItemValue;
    private ToolStripMenuItem _checkUpdateMenuItemValue;
    private ToolStripMenuItem _restartRingMenuItemValue;
    private ToolStripMenuItem _restartPluginMenuItemValue;
    private ToolStripMenuItem _pauseMenuItemValue;
    private readonly Icon _appIcon;
    private readonly Font _windowFont;
    private readonly System.Windows.Forms.Timer _layerTimer;
    private readonly System.Windows.Forms.Timer _adaptiveTouchLanStateTimer;
    private readonly System.Windows.Forms.Timer _settingsSaveTimer;
    private readonly System.Windows.Forms.Timer _shortcutConfigDebounceTimer;
    private readonly System.Windows.Forms.Timer _uiStateTimer;
    private readonly System.Windows.Forms.Timer _shortcutScopeTimer;
    private readonly System.Windows.Forms.Timer _shortcutToastTimer;
    private readonly System.Windows.Forms.Timer _versionUpdateTimer;
    private readonly System.Windows.Forms.Timer _scaleWheelUndoTimer;
    private readonly System.Windows.Forms.Timer _scalePointerTimer;
    private readonly System.Windows.Forms.Timer _panelDragTimer;
    private WebView2 _webViewValue;
    private SettingsPanelForm _settingsForm;
    private readonly Dictionary<string, FeaturePanelForm> _featurePanels;
    private FeaturePanelForm _sessionFeaturePanel;
    private readonly Dictionary<string, string> _lastFeatureUiStateJson;
    private readonly PluginModuleRegistry _modules;
    private readonly object _shortcutDispatchSync;
    private int _sessionSurfaceCloseNotified;
    private int _experimentalFeatureOpenGeneration;
    private readonly object _shortcutHealthSync;
    private readonly object _inProcessBridgeSync;
    private int _addInTextEditingStateValue;
    private long _addInTextEditingStateTick;
    private readonly HashSet<string> _queuedRepeatShortcuts;
    private readonly SynchronizationContext _uiContext;
    private readonly int _uiThreadId;
    private readonly bool _previewMode;
    private readonly bool _sessionMode;
    private readonly bool _showRestartCompletedToast;
    private string _statusText;
    private Point? _dragStartScreen;
    private Point _dragStartLocation;
    private nint _pptOwnerWindow;
    private nint _attachedOwnerWindow;
    private nint _sessionOwnerRootWindow;
    private int _sessionUiProcessId;
    private bool _panelPositionInitialized;
    private bool _suppressLocationSave;
    private bool _keyboardScaleMode;
    private bool _temporaryScaleViewZoomActive;
    private int _temporaryScaleViewWindowHandle;
    private int _temporaryScaleViewOriginalZoom;
    private bool _allowExit;
    private bool _isPaused;
    private bool _isExiting;
    private bool _exitRequested;
    private CancellationTokenSource _pauseCancellationTokenSource;
    private bool _scalePointerInsideModule;
    private bool _scaleSurfacePointerInside;
    private bool _wheelInteractionSuppressedByFeaturePanel;
    private bool _wheelInteractionSuppressedByInactivePowerPoint;
    private bool _wheelInteractionSuppressionApplied;
    private bool _powerPointToolContextForeground;
    private bool _suppressWheelUntilPointerLeaves;
    private bool _scaleHoverArmed;
    private bool _scaleSurfaceVisible;
    private bool _panelInputActive;
    private nint _lastPanelContextShellWindow;
    private nint _lastPanelContextOwnerWindow;
    private bool _lastPanelContextInputActive;
    private DateTime _lastPanelContextSyncUtc;
    private bool _miniPanelMode;
    private bool _miniModeUserEnabled;
    private bool _floatingPopupCanvas;
    private bool _wheelFocusCanvas;
    private bool _wheelRegionExpanded;
    private bool _tabWheelRingVisible;
    private bool _tabWheelSectorsVisible;
    private bool _tabWheelDismissedByToggle;
    private string _radialGestureValidationMessage;
    private bool _popupRegionActive;
    private Rectangle _popupRegionShellBounds;
    private DateTime _panelPointerOutsideSinceUtc;
    private DateTime _scaleSurfacePointerOutsideSinceUtc;
    private int _scaleOrbitAngle;
    private int _scalePulseSerial;
    private int _scaleDirection;
    private DateTime _scaleWheelShieldUntilUtc;
    private DateTime _scaleWheelUndoLastUtc;
    private DateTime _scaleWheelFallbackUndoExpiresUtc;
    private bool _scaleWheelUndoBatchOpen;
    private bool _scaleWheelUndoBatchChanged;
    private bool _scaleWheelUndoNativeGrouping;
    private bool _scaleWheelUndoRunning;
    private int _scaleWheelFallbackUndoSteps;
    private string _activePanelTab;
    private bool _webReady;
    private bool _pluginWebViewEventsBound;
    private bool _restoringPluginZoomFactor;
    private DateTime _lastAutoUiRestartUtc;
    private DateTime? _connectionFailureSinceUtc;
    private bool _connectionFailureVisible;
    private DateTime _lastConnectionProbeUtc;
    private bool _lastConnectionProbeConnected;
    private string _lastPluginUiStateJson;
    private string _lastSettingsUiStateJson;
    private string _recordingShortcutId;
    private Keys? _recordingShortcutKeys;
    private string _lastShortcutToastId;
    private string _pendingShortcutToastId;
    private DateTime _lastShortcutToastUtc;
    private DateTime _lastShortcutToastAnyUtc;
    private int _versionUpdateCheckRunning;
    private int _versionUpdateInteractivePending;
    private int _verifiedInstallerUpdateRunning;
    private CancellationTokenSource _verifiedInstallerUpdateCancellationTokenSource;
    private VersionUpdateInfo _pendingVersionUpdate;
    private string _lastVersionUpdateStateJson;
    private bool _forceVersionUpdatePrompt;
    private string _completedVersionUpdate;
    private int _fontScanRequestId;
    private int _fontScanRunning;
    private int _fontApplyRunning;
    private int _themeScanRequestId;
    private int _themeScanRunning;
    private int _ocrStyleContextRequestId;
    private int _ocrStyleContextRefreshRunning;
    private volatile bool _inProcessShortcutRuntimeActive;
    private volatile bool _shortcutStatusProbeRunning;
    private int _inProcessShortcutSyncRunning;
    private int _inProcessShortcutSyncRetryPending;
    private DateTime _lastInProcessShortcutSyncUtc;
    private DateTime _lastInProcessShortcutSyncCompletedUtc;
    private bool _lastInProcessShortcutSyncOk;
    private string _lastInProcessShortcutSyncDetail;
    private DateTime _lastShortcutStatusProbeUtc;
    private AddInShortcutRuntimeStatus _lastAddInShortcutStatus;
    private DateTime _lastShortcutHitUtc;
    private string _lastShortcutHitId;
    private DateTime _lastShortcutDispatchUtc;
    private string _lastShortcutDispatchId;
    private bool _lastShortcutDispatchOk;
    private bool _materialExpressCloseSubscribed;
    private double _panelNativeScale;
    private double _panelFitScale;
    private bool _sessionScaleSurfaceActive;

    /// <summary>
    /// Opens the timeline panel and starts a refresh; the refresh is async void, so this returns
    /// before the slide data arrives and the "syncing" status stays until a result or an error
    /// replaces it.
    /// </summary>
    private void OpenAnimationTimelinePanel()
    {
        ShowFeaturePanel("timeline", false);
        SetStatus("动画时间轴：正在同步当前幻灯片");
        SendAnimationTimelineState();
    }

    /// <summary>
    /// Unlike the timeline, the library panel opens with the second ShowFeaturePanel argument set
    /// to true, and it is filled from the saved library instead of through a bridge RPC.
    /// </summary>
    private void OpenAnimationLibraryPanel()
    {
        ShowFeaturePanel("animationLibrary", true);
        SetStatus("动画库：独立轻窗已打开");
        SendSavedAnimationLibraryState();
    }

    /// <summary>
    /// Fetches the whole timeline for the current slide and publishes it only if it is still the
    /// newest refresh.
    /// </summary>
    private async void SendAnimationTimelineState()
    {
        // Taken before the await. For example, refresh A gets 1 and refresh B gets 2; if A's
        // result arrives after B started, the counter reads 2, which is not 1, so A is dropped.
        var generation = Interlocked.Increment(ref _animationTimelineRefreshGeneration);
        var state = await RunAnimationTimelineRpcAsync<AnimationTimelineState>(
            "refresh",
            _pptFeatures.GetAnimationTimeline,
            new AnimationTimelineState { Error = "PowerPoint 加载项暂时未响应" });
        // Both conditions are checked after the await because the form or the panel state may have
        // changed while the RPC ran.
        if (!CanPublishAnimationTimelineResult() ||
            generation != Volatile.Read(ref _animationTimelineRefreshGeneration)) {
            return;
        }

        SendAnimationTimelineState(state);
        // On success the status is left as is; only a failure that carries a non-empty error
        // message is shown.
        if (!state.Success && !string.IsNullOrWhiteSpace(state.Error)) {
            SetStatus("动画时间轴：" + state.Error);
        }
    }

    /// <summary>
    /// Pushes a timeline state into the panel's page. Nothing is queued: if the panel is missing or
    /// its web view is not ready yet, the state is dropped.
    /// </summary>
    private void SendAnimationTimelineState(AnimationTimelineState state)
    {
        var panel = AnimationTimelinePanel();
        if (panel == null || !panel.WebReady) {
            return;
        }

        var json = JsonSerializer.Serialize(state);
        // The script tests that the bridge object and the function exist before calling, so a page
        // that has not defined them yet ignores the call instead of throwing a script error.
        panel.ExecuteUiScript(
            "window.SolveriaBridge && window.SolveriaBridge.setAnimationTimelineState && window.SolveriaBridge.setAnimationTimelineState(" +
            json + ");");
    }

    /// <summary>
    /// Sends one effect's edited timing to PowerPoint. Like the other mutation handlers below, it
    /// checks only CanPublishAnimationTimelineResult and not the refresh counter.
    /// </summary>
    private async void UpdateAnimationTimelineEffect(AnimationTimelineEffectUpdate request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineMutationResult>(
            "update",
            () => _pptFeatures.UpdateAnimationTimelineEffect(request),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        // Mutation results from edits pass false here; only the two shape-selection handlers pass
        // true.
        SendAnimationTimelineMutation(result, false);
        SetStatus(result.Success ? "动画时间轴：已同步时间到 PowerPoint" : "动画时间轴：" + result.Error);
    }

    private async void ReorderAnimationTimelineEffect(AnimationTimelineReorderRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineMutationResult>(
            "reorder",
            () => _pptFeatures.ReorderAnimationTimelineEffect(request),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineMutation(result, false);
        SetStatus(result.Success ? "动画时间轴：已调整播放顺序" : "动画时间轴：" + result.Error);
    }

    /// <summary>
    /// Applies a batch timing layout to several effects, with the status text chosen from the
    /// requested mode.
    /// </summary>
    private async void ArrangeAnimationTimelineEffects(AnimationTimelineBatchTimingRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineMutationResult>(
            "arrange",
            () => _pptFeatures.ArrangeAnimationTimelineEffects(request),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineMutation(result, false);
        // Both comparisons ignore case, and string.Equals with a null Mode returns false, so a
        // null or unknown mode gets the generic "linked" message.
        var distribute = string.Equals(request.Mode, "distribute", StringComparison.OrdinalIgnoreCase);
        var smooth = string.Equals(request.Mode, "smooth", StringComparison.OrdinalIgnoreCase);
        string status;
        // Failure is checked first, so the error is shown whatever the mode was.
        if (!result.Success) {
            status = "动画时间轴：" + result.Error;
        }
        else if (distribute) {
            status = "动画时间轴：已平均分布所选动画";
        }
        else if (smooth) {
            status = "动画时间轴：已流畅衔接所选动画";
        }
        else {
            status = "动画时间轴：已衔接所选动画时间";
        }

        SetStatus(status);
    }

    /// <summary>
    /// Applies one overall timing change to all selected effects at once.
    /// </summary>
    private async void TransformAnimationTimelineEffects(AnimationTimelineBatchTransformRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineMutationResult>(
            "transform",
            () => _pptFeatures.TransformAnimationTimelineEffects(request),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineMutation(result, false);
        SetStatus(result.Success ? "动画时间轴：已整体调整所选动画时间" : "动画时间轴：" + result.Error);
    }

    /// <summary>
    /// Reorders shapes on the slide to follow animation order. The status states the rule the
    /// add-in applies: objects that play later end up on higher layers.
    /// </summary>
    private async void AutoArrangeAnimationTimelineLayers(AnimationTimelineEffectSelectionRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineCommandResult>(
            "auto_layer",
            () => _pptFeatures.AutoArrangeAnimationTimelineLayers(request),
            new AnimationTimelineCommandResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        // Command results carry a tag naming the action so the page can tell which command
        // finished.
        SendAnimationTimelineCommand(result, "autoLayer");
        SetStatus(result.Success ? "智能层级：已按动画顺序调整，后播放对象位于上层" : "智能层级：" + result.Error);
    }

    /// <summary>
    /// Renames a shape through the timeline; the new name is written to PowerPoint's selection
    /// pane.
    /// </summary>
    private async void RenameAnimationTimelineShape(AnimationTimelineRenameRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineMutationResult>(
            "rename",
            () => _pptFeatures.RenameAnimationTimelineShape(request),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineMutation(result, false);
        if (result.Success) {
            // Only on success the layer pane is also reloaded, so the shape's new name appears
            // there as well as in the timeline. This starts a separate async RPC and does not wait
            // for it.
            SendAnimationTimelineLayerState();
        }

        SetStatus(result.Success ? "对象命名：已同步到 PowerPoint 选择窗格" : "对象命名：" + result.Error);
    }

    /// <summary>
    /// Selects a single shape in PowerPoint by its id. Success is reported only through the panel,
    /// and the status line changes only when the call fails.
    /// </summary>
    private async void SelectAnimationTimelineShape(int shapeId)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineMutationResult>(
            "select",
            () => _pptFeatures.SelectAnimationTimelineShape(shapeId),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineMutation(result, true);
        if (!result.Success) {
            SetStatus("动画时间轴：" + result.Error);
        }
    }

    /// <summary>
    /// Multi-shape version of the selection above, with the same silent handling of success.
    /// </summary>
    private async void SelectAnimationTimelineShapes(AnimationTimelineShapeSelectionRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineMutationResult>(
            "select_many",
            () => _pptFeatures.SelectAnimationTimelineShapes(request),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineMutation(result, true);
        if (!result.Success) {
            SetStatus("动画时间轴：" + result.Error);
        }
    }

    /// <summary>
    /// Fetches the selection-pane layer list and pushes it to the timeline panel under its own
    /// bridge function.
    /// </summary>
    private async void SendAnimationTimelineLayerState()
    {
        var state = await RunAnimationTimelineRpcAsync<AnimationTimelineLayerPaneState>(
            "layer_state",
            _pptFeatures.GetAnimationTimelineLayerPane,
            new AnimationTimelineLayerPaneState { Error = "PowerPoint 加载项暂时未响应" });
        // Only the publish check applies here, with no version counter, so overlapping layer
        // refreshes are published in the order their RPCs finish.
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        // The panel is looked up after the await because it may have closed or reloaded while the
        // RPC ran.
        var panel = AnimationTimelinePanel();
        if (panel == null || !panel.WebReady) {
            return;
        }

        var json = JsonSerializer.Serialize(state);
        panel.ExecuteUiScript(
            "window.SolveriaBridge && window.SolveriaBridge.setAnimationTimelineLayerState && window.SolveriaBridge.setAnimationTimelineLayerState(" +
            json + ");");
        if (!state.Success && !string.IsNullOrWhiteSpace(state.Error)) {
            SetStatus("选择窗格：" + state.Error);
        }
    }

    /// <summary>
    /// Selects shapes from the layer list; layer commands are tagged separately from timeline
    /// commands.
    /// </summary>
    private async void SelectAnimationTimelineLayerShapes(AnimationTimelineShapeSelectionRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineCommandResult>(
            "layer_select",
            () => _pptFeatures.SelectAnimationTimelineLayerShapes(request),
            new AnimationTimelineCommandResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineLayerCommand(result, "select");
        if (!result.Success) {
            SetStatus("选择窗格：" + result.Error);
        }
    }

    /// <summary>
    /// Changes the stacking order of layers; its result goes to the page through the layer mutation
    /// channel, not the timeline one.
    /// </summary>
    private async void ReorderAnimationTimelineLayers(AnimationTimelineLayerReorderRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineLayerMutationResult>(
            "layer_reorder",
            () => _pptFeatures.ReorderAnimationTimelineLayers(request),
            new AnimationTimelineLayerMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineLayerMutation(result);
        SetStatus(result.Success ? "选择窗格：已调整图层顺序" : "选择窗格：" + result.Error);
    }

    /// <summary>
    /// Renames several layers at once, keeping the layer pane and the timeline in step.
    /// </summary>
    private async void BatchRenameAnimationTimelineLayers(AnimationTimelineLayerBatchRenameRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineLayerMutationResult>(
            "layer_batch_rename",
            () => _pptFeatures.BatchRenameAnimationTimelineLayers(request),
            new AnimationTimelineLayerMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineLayerMutation(result);
        if (result.Success) {
            // On success a full timeline refresh also runs, since shape names appear in the
            // timeline too; it goes through the versioned refresh, so a newer refresh supersedes
            // it.
            SendAnimationTimelineState();
        }

        SetStatus(result.Success ? "选择窗格：已批量命名对象" : "选择窗格：" + result.Error);
    }

    /// <summary>
    /// Plays the chosen effect in PowerPoint's editing view for preview.
    /// </summary>
    private async void PreviewSelectedAnimationTimelineEffect(int effectIndex)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineCommandResult>(
            "preview_selected",
            () => _pptFeatures.PreviewAnimationTimelineEffect(effectIndex),
            new AnimationTimelineCommandResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineCommand(result, "previewSelected");
        string status;
        // The status is picked in three steps: the error on failure, otherwise the add-in's own
        // message, and a default text if that message is empty or whitespace.
        if (!result.Success) {
            status = "动画时间轴：" + result.Error;
        }
        else if (string.IsNullOrWhiteSpace(result.Message)) {
            status = "动画时间轴：正在编辑界面预览所选动画";
        }
        else {
            status = "动画时间轴：" + result.Message;
        }

        SetStatus(status);
    }

    /// <summary>
    /// Previews every animation on the current slide in the editing view.
    /// </summary>
    private async void PreviewAllAnimationTimelineEffects()
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineCommandResult>(
            "preview_all",
            _pptFeatures.PreviewAnimationTimelineSlide,
            new AnimationTimelineCommandResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineCommand(result, "previewAll");
        SetStatus(result.Success ? "动画时间轴：正在编辑界面预览当前页全部动画" : "动画时间轴：" + result.Error);
    }

    /// <summary>
    /// Asks the add-in to open PowerPoint's built-in animation pane next to the custom timeline.
    /// </summary>
    private async void OpenNativeAnimationPane()
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineCommandResult>(
            "native_pane",
            _pptFeatures.OpenNativeAnimationPane,
            new AnimationTimelineCommandResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineCommand(result, "nativePane");
        SetStatus(result.Success ? "动画时间轴：已打开原生动画窗格" : "动画时间轴：" + result.Error);
    }

    /// <summary>
    /// Copies the selected effects into the add-in's animation clipboard for pasting onto other
    /// objects.
    /// </summary>
    private async void CopySelectedAnimations(AnimationTimelineEffectSelectionRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineMutationResult>(
            "copy",
            () => _pptFeatures.CopySelectedAnimations(request),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineMutation(result, false);
        // The returned state is read only in the success branch, since the conditional evaluates
        // just one side. A clipboard count of 3 yields "copied 3 animations".
        SetStatus(result.Success
            ? "动画复制：已复制 " + result.State.AnimationClipboardEffectCount.ToString() + " 个动画，可选择其他对象后粘贴"
            : "动画复制：" + result.Error);
    }

    /// <summary>
    /// Applies the copied effects to the currently selected objects; the outcome is reported to the
    /// page like any other timeline mutation.
    /// </summary>
    private async void PasteCopiedAnimations(AnimationTimelineEffectSelectionRequest request)
    {
        var result = await RunAnimationTimelineRpcAsync<AnimationTimelineMutationResult>(
            "paste",
            () => _pptFeatures.PasteCopiedAnimations(request),
            new AnimationTimelineMutationResult { Error = "PowerPoint 加载项暂时未响应" });
        if (!CanPublishAnimationTimelineResult()) {
            return;
        }

        SendAnimationTimelineMutation(result, false);
        SetStatus(result.Success ? "动画粘贴：已同步到选中对象" : "动画粘贴：" + result.Error);
    }
}
