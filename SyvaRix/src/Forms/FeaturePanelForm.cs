/*
 * Hosts one web-based tool panel at a time in a borderless, fixed-size, rounded window that can be
 * tied to a PowerPoint window or float on the desktop. The feature key selects a design size and
 * title from a table. The size is scaled to the DPI and working area of the target screen, and the
 * WebView2 zoom is kept in step with that scale. A single WebView2 environment is shared by every
 * panel. The page's own messages drive the loading overlay, closing, minimizing and dragging, and
 * all other messages go on to the host's handler. Failed loads trigger capped, rate-limited
 * reloads.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using AlvoMex.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyvaRix.Session;
using SyvaRix.Utilities;

namespace SyvaRix.Forms;

internal sealed class FeaturePanelForm : DisplayAwareForm {
  private const int CornerRadius = 12;
  private const int ScreenMargin = 48;
  private const int WheelGap = 24;
  private const double DesignDpi = 96;
  private const int MaximumAutomaticReloads = 3;
  /// <summary>
  /// Minimum gap between automatic reloads. Together with MaximumAutomaticReloads it limits
  /// recovery to at most three reloads, at least eight seconds apart, until a navigation succeeds
  /// or the user retries.
  /// </summary>
  private static readonly TimeSpan AutoReloadCooldown = TimeSpan.FromSeconds(8);
  private static readonly object WebEnvironmentSync = new();
  /// <summary>
  /// Shared environment creation task, guarded by WebEnvironmentSync. Every panel awaits the same
  /// task, so all panels use one user-data folder and browser environment.
  /// </summary>
  private static Task<CoreWebView2Environment>? _webEnvironmentTask;
  /// <summary>
  /// Design client sizes at 96 DPI and fallback titles. Lookups ignore case, so "FONT" resolves
  /// here, but the English title switch in ResolveWindowTitle compares exactly and gives such a key
  /// the fallback title.
  /// </summary>
  private static readonly IReadOnlyDictionary<string, FeatureWindowSpec> Specs = new Dictionary<string, FeatureWindowSpec>(StringComparer.OrdinalIgnoreCase) {
    ["font"] = new("字体替换", new Size(320, 540)),
    ["theme"] = new("主题色替换", new Size(420, 640)),
    ["timeline"] = new("动画时间轴", new Size(640, 760)),
    ["animationLibrary"] = new("动画库", new Size(300, 440)),
    ["dreamina"] = new("即梦创作", new Size(420, 640)),
    ["ocr"] = new("图文提取", new Size(360, 400)),
    ["backgroundRemoval"] = new("通用扣图", new Size(340, 360)),
    ["imageEffects"] = new("图片处理", new Size(1040, 720)),
    ["similar"] = new("相似选中", new Size(360, 520)),
    ["adaptiveTouchKeyboard"] = new("自适应触控键盘", new Size(844, 390))
  };

  private readonly WebView2 _webView = new();
  private readonly WebViewLoadingSurface _loadingSurface;
  private readonly System.Action<string> _messageHandler;
  private readonly System.Action<string> _readyHandler;
  private readonly Func<string> _uiLanguageProvider;
  private readonly bool _previewMode;
  private readonly bool _reuseSessionSurface;
  private readonly WebViewSuspendCoordinator _webViewSuspension;
  private readonly WebViewLoadingState _loadingState = new();
  private readonly Font _windowFont = BraleFenTypography.Create(9F, FontStyle.Regular, GraphicsUnit.Point);
  /// <summary>
  /// Scale factors from the last ResponsiveWindowSizing result. _fitScale drives the WebView zoom
  /// target, and _nativeScale drives the corner radius.
  /// </summary>
  private double _fitScale = 1.0;
  private double _nativeScale = 1.0;
  private FeatureWindowSpec _spec;
  /// <summary>
  /// Cursor position when a page-initiated drag began. It is null when no drag is in progress,
  /// which makes MoveDrag do nothing.
  /// </summary>
  private Point? _dragStartScreen;
  private Point _dragStartLocation;
  private bool _webReady;
  private bool _webViewEventsBound;
  private bool _positionInitialized;
  /// <summary>
  /// Re-entrancy guard. Setting ZoomFactor raises ZoomFactorChanged, which calls
  /// ApplyWebViewZoomPolicy again.
  /// </summary>
  private bool _restoringZoomFactor;
  private bool _showWithoutActivation;
  /// <summary>
  /// Set only when HideForPowerPointUnavailable hid the window, so that RestoreForPowerPoint
  /// re-shows windows it hid itself and not ones the user closed or minimized.
  /// </summary>
  private bool _hiddenForPowerPointUnavailable;
  private nint _attachedPowerPointWindow;
  /// <summary>
  /// Starts at the default DateTime, so the first automatic reload always passes the cooldown
  /// check.
  /// </summary>
  private DateTime _lastAutoReloadUtc;
  private int _automaticReloadCount;
  /// <summary>
  /// Held as an int (0 or 1) so Interlocked can flag a running InitializeWebViewAsync.
  /// RestartUiShell and RetryLoading back off while it is 1.
  /// </summary>
  private int _webViewInitializationActive;

  public FeaturePanelForm(string featureKey, Icon? icon, bool previewMode, System.Action<string> messageHandler, System.Action<string> readyHandler, Func<string> uiLanguageProvider, bool reuseSessionSurface = false) {
    // An unknown key throws before any state is set. This is the only place _spec is assigned
    // outside SwitchFeature.
    if (!Specs.TryGetValue(featureKey, out _spec)) {
      throw new ArgumentOutOfRangeException(nameof(featureKey), featureKey, "未知功能窗口");
    }
    FeatureKey = featureKey;
    _messageHandler = messageHandler;
    _readyHandler = readyHandler;
    _uiLanguageProvider = uiLanguageProvider;
    _previewMode = previewMode;
    _reuseSessionSurface = reuseSessionSurface;
    // The coordinator gets suspend, resume and a callback run after resuming. The callback
    // re-fires the ready handler only if the page had finished loading.
    _webViewSuspension = new WebViewSuspendCoordinator(
      () => _webView.CoreWebView2?.TrySuspendAsync() ?? Task.FromResult(false),
      () => _webView.CoreWebView2?.Resume(),
      () => { if (_webReady) { _readyHandler(FeatureKey); } });
    AutoScaleMode = AutoScaleMode.None;
    Font = _windowFont;
    Text = ResolveWindowTitle();
    Icon = icon;
    BackColor = SoftUiPalette.BackgroundAlt;
    ForeColor = SoftUiPalette.Ink;
    StartPosition = FormStartPosition.Manual;
    FormBorderStyle = FormBorderStyle.None;
    MaximizeBox = false;
    MinimizeBox = true;
    ShowIcon = true;
    ShowInTaskbar = false;
    TopMost = false;
    // The initial size comes from the screen under the mouse cursor. Pinning MinimumSize and
    // MaximumSize to the resulting outer size makes the window non-resizable; ApplyResponsiveSize
    // later unpins both to resize.
    ClientSize = ResolveClientSize(Cursor.Position, out _fitScale, out _nativeScale);
    MinimumSize = Size;
    MaximumSize = Size;
    // The overlay's language follows the same "en" prefix test as the window title. Its two
    // callbacks let the user retry a failed load or close the panel.
    _loadingSurface = new WebViewLoadingSurface(
      _uiLanguageProvider().StartsWith("en", StringComparison.OrdinalIgnoreCase),
      RetryLoading,
      CloseFeature);
    BuildWebShell();
    ApplyRoundedRegion();
  }

  public event EventHandler? SessionCloseRequested;

  public string FeatureKey { get; private set; }

  public bool WebReady => _webReady && _webView.CoreWebView2 is not null;

  public bool IsOpenForPowerPoint { get; private set; }

  private bool IsIndependentDesktopSurface => IsIndependentDesktopFeature(FeatureKey);

  private bool IsPowerPointCompanionSurface => IsPowerPointCompanionFeature(FeatureKey);

  private bool IsUnownedDesktopSurface => IsIndependentDesktopSurface && !IsPowerPointCompanionSurface;

  /// <summary>
  /// Only reusable session surfaces that are not independent desktop features are suspended when
  /// hidden. For timeline and animationLibrary the browser keeps running while hidden.
  /// </summary>
  private bool ShouldSuspendWhenHidden => _reuseSessionSurface && !IsIndependentDesktopSurface;

  protected override bool ShowWithoutActivation => _showWithoutActivation;

  public void ApplyUiLanguage() {
    Text = ResolveWindowTitle();
    if (!WebReady) {
      return;
    }
    var language = System.Text.Json.JsonSerializer.Serialize(_uiLanguageProvider());
    ExecuteUiScript($"window.BraleFenI18n && window.BraleFenI18n.apply({language});");
  }

  protected override void OnSizeChanged(EventArgs e) {
    base.OnSizeChanged(e);
    ApplyRoundedRegion();
  }

  /// <summary>
  /// Re-fits the window around its current center when DPI or display layout changes, then re-cuts
  /// the rounded region for the new size and scale.
  /// </summary>
  protected override void OnDisplayMetricsChanged() {
    ApplyResponsiveSize(CurrentDisplayReferencePoint, preserveCenter: true);
    base.OnDisplayMetricsChanged();
    ApplyRoundedRegion();
  }

  protected override void OnVisibleChanged(EventArgs e) {
    base.OnVisibleChanged(e);
    if (Visible) {
      // A suspendable surface resumes through the coordinator, which runs the ready callback
      // itself. Other surfaces fire the ready handler directly each time they become visible.
      if (ShouldSuspendWhenHidden) {
        _webViewSuspension.RequestActive(true);
        return;
      }
      if (_webReady) {
        _readyHandler(FeatureKey);
      }
    } else if (ShouldSuspendWhenHidden) {
      _ = _webViewSuspension.RequestSuspendAsync();
    }
  }

  protected override void OnFormClosing(FormClosingEventArgs e) {
    // Only a user close is intercepted. A reusable surface cancels the close, hides, and raises
    // SessionCloseRequested so the owner keeps the instance; closes for other reasons go through
    // normally.
    if (e.CloseReason == CloseReason.UserClosing) {
      NotifyImageEffectsClear();
      IsOpenForPowerPoint = false;
      _hiddenForPowerPointUnavailable = false;
      if (_reuseSessionSurface) {
        e.Cancel = true;
        Hide();
        SessionCloseRequested?.Invoke(this, EventArgs.Empty);
        return;
      }
    }
    base.OnFormClosing(e);
  }
  public void SwitchFeature(string featureKey) {
    // Switching to the current key, in any case, does nothing and leaves position and page
    // untouched.
    if (string.Equals(FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase)) {
      return;
    }
    if (!Specs.TryGetValue(featureKey, out var nextSpec)) {
      throw new ArgumentOutOfRangeException(nameof(featureKey), featureKey, "未知功能窗口");
    }
    // Must run before FeatureKey changes, because NotifyImageEffectsClear checks the outgoing key
    // for "imageEffects".
    NotifyImageEffectsClear();
    FeatureKey = featureKey;
    _spec = nextSpec;
    if (IsUnownedDesktopSurface) {
      DetachFromPowerPointOwner();
    }
    Text = ResolveWindowTitle();
    // Cleared so the next ShowFeature recomputes the placement for the new panel size.
    _positionInitialized = false;
    ApplyResponsiveSize(CurrentDisplayReferencePoint, preserveCenter: true);
    // With a loaded page the switch happens inside the page through a script call, which avoids a
    // full reload. Otherwise the shell is restarted with the new key in its URI.
    if (WebReady) {
      _webViewSuspension.RequestActive(false);
      var escapedFeature = System.Text.Json.JsonSerializer.Serialize(FeatureKey);
      ExecuteUiScript($"window.SolveriaBridge && window.SolveriaBridge.switchFeature({escapedFeature});");
      _readyHandler(FeatureKey);
      return;
    }
    RestartUiShell();
  }

  public void DeactivateSessionSurface() {
    if (IsDisposed) {
      return;
    }
    NotifyImageEffectsClear();
    IsOpenForPowerPoint = false;
    _hiddenForPowerPointUnavailable = false;
    Hide();
  }

  public bool ReactivateSessionSurface(nint powerPointWindow) {
    if (IsDisposed) {
      return false;
    }
    IsOpenForPowerPoint = true;
    _hiddenForPowerPointUnavailable = false;
    if (WindowState == FormWindowState.Minimized) {
      WindowState = FormWindowState.Normal;
    }
    ApplyResponsiveSize(ResolvePowerPointReferencePoint(powerPointWindow), preserveCenter: true);
    // Reading Handle forces the native window to exist, because AttachToPowerPoint sets the owner
    // on it.
    _ = Handle;
    AttachToPowerPoint(powerPointWindow);
    if (!Visible) {
      Show();
    }
    // Returns whether activation succeeded, as reported by ActivateSurfaceWindow. It is false if
    // the handle is missing.
    return ActivateSurfaceWindow("reactivate");
  }

  public void ShowFeature(nint powerPointWindow, Rectangle avoidBounds, Point anchor) {
    IsOpenForPowerPoint = true;
    _hiddenForPowerPointUnavailable = false;
    if (WindowState == FormWindowState.Minimized) {
      WindowState = FormWindowState.Normal;
    }
    ApplyResponsiveSize(anchor, preserveCenter: false);
    // The panel is placed next to avoidBounds on the anchor's screen in three cases: the first
    // show after construction or a feature switch, when it is no longer at least partly on a
    // screen, or when the placement helper reports a clash with avoidBounds at a gap of WheelGap
    // pixels.
    if (!_positionInitialized
        || !IsVisibleOnAnyScreen(Bounds)
        || SecondaryPanelPlacement.NeedsReposition(Bounds, avoidBounds, WheelGap)) {
      Location = SecondaryPanelPlacement.Resolve(avoidBounds, ClientSize, Screen.FromPoint(anchor).WorkingArea, anchor, WheelGap);
      _positionInitialized = true;
    }
    _ = Handle;
    AttachToPowerPoint(powerPointWindow);
    SessionDiagnostics.Write($"featurePanel=show feature={FeatureKey} independent={IsIndependentDesktopSurface} hwnd=0x{Handle.ToInt64():X} owner=0x{_attachedPowerPointWindow.ToInt64():X}");
    Show();
    TopMost = false;
    ActivateSurfaceWindow("show");
  }

  private bool ActivateSurfaceWindow(string reason) {
    if (IsDisposed || !IsHandleCreated) {
      return false;
    }
    bool activated;
    // An unowned surface is activated through Win32. If that fails, it is still brought up with a
    // no-activate position call. Owned surfaces use the normal Form.Activate and always report
    // success.
    if (IsUnownedDesktopSurface) {
      activated = Win32.ActivateWindow(Handle);
      if (!activated) {
        Win32.SetWindowPosNoActivate(Handle);
      }
    } else {
      Activate();
      activated = true;
    }
    SessionDiagnostics.Write($"featurePanel=activate feature={FeatureKey} reason={reason} independent={IsIndependentDesktopSurface} " +
      $"visible={Visible} activated={activated} hwnd=0x{Handle.ToInt64():X}");
    return activated;
  }

  /// <summary>
  /// Makes the given window the native owner of this panel. Preview mode, a zero window, or the
  /// owner already set all leave ownership unchanged.
  /// </summary>
  public void AttachToPowerPoint(nint powerPointWindow) {
    if (_previewMode || IsDisposed) {
      return;
    }
    _ = Handle;
    if (IsUnownedDesktopSurface) {
      DetachFromPowerPointOwner();
      return;
    }
    if (powerPointWindow == nint.Zero) {
      return;
    }
    // Repeated calls with the same owner skip the Win32 call, so callers may invoke this freely on
    // every show or restore.
    if (_attachedPowerPointWindow == powerPointWindow) {
      return;
    }
    Win32.SetWindowOwner(Handle, powerPointWindow);
    _attachedPowerPointWindow = powerPointWindow;
  }

  public void HideForPowerPointUnavailable() {
    if (IsUnownedDesktopSurface) {
      return;
    }
    // Hides only a panel that is open for PowerPoint, visible and not minimized, and records that
    // the hide came from here.
    if (!IsOpenForPowerPoint || IsDisposed || !Visible || WindowState == FormWindowState.Minimized) {
      return;
    }
    _hiddenForPowerPointUnavailable = true;
    Hide();
  }

  public void RestoreForPowerPoint(nint powerPointWindow) {
    if (!IsOpenForPowerPoint || IsDisposed) {
      return;
    }
    if (IsUnownedDesktopSurface) {
      DetachFromPowerPointOwner();
      _hiddenForPowerPointUnavailable = false;
      return;
    }
    AttachToPowerPoint(powerPointWindow);
    // The owner is re-attached even when the window stays hidden, so a later show is already owned
    // by the current window.
    if (!_hiddenForPowerPointUnavailable || WindowState == FormWindowState.Minimized) {
      return;
    }
    _hiddenForPowerPointUnavailable = false;
    // The override reads _showWithoutActivation during Show. The finally block makes sure it is
    // reset even if Show throws, so later shows activate normally.
    try {
      _showWithoutActivation = true;
      Show();
    }
    finally {
      _showWithoutActivation = false;
    }
    TopMost = false;
    if (IsHandleCreated) {
      Win32.SetWindowPosNoActivate(Handle);
    }
  }

  /// <summary>
  /// Reached from the overlay's close button and from the page's "feature-window-close" message.
  /// Reusable surfaces are hidden and reported, not closed.
  /// </summary>
  private void CloseFeature() {
    if (_reuseSessionSurface) {
      DeactivateSessionSurface();
      SessionCloseRequested?.Invoke(this, EventArgs.Empty);
      return;
    }
    IsOpenForPowerPoint = false;
    _hiddenForPowerPointUnavailable = false;
    Close();
  }

  /// <summary>
  /// Sends a clear action to the host handler only for the imageEffects panel. Any exception from
  /// the handler is swallowed so that closing or switching still proceeds.
  /// </summary>
  private void NotifyImageEffectsClear() {
    if (!string.Equals(FeatureKey, "imageEffects", StringComparison.OrdinalIgnoreCase)) {
      return;
    }
    try {
      _messageHandler(System.Text.Json.JsonSerializer.Serialize(new { type = "feature", key = FeatureKey, action = "image-effects-clear" }));
    }
    catch {
    }
  }
  /// <summary>
  /// Fire-and-forget: the returned task is not awaited, so script results and asynchronous script
  /// errors are not observed here.
  /// </summary>
  public void ExecuteUiScript(string script) {
    if (!WebReady) {
      return;
    }
    try {
      _webView.CoreWebView2!.ExecuteScriptAsync(script);
    }
    catch {
    }
  }

  public void RestartUiShell() {
    if (IsDisposed) {
      return;
    }
    // Reads the flag atomically without changing it. While initialization is running, the restart
    // is dropped, because initialization will set Source itself.
    if (Interlocked.CompareExchange(ref _webViewInitializationActive, 0, 0) != 0) {
      return;
    }
    _webReady = false;
    BeginUiLoading();
    SessionDiagnostics.Write($"featureWebView=restart feature={FeatureKey} reload={_automaticReloadCount} hwnd=0x{(IsHandleCreated ? Handle.ToInt64() : 0):X}");
    try {
      var uri = BuildUiUri(true);
      // Once the events are bound, a fresh navigation is enough. Without a core or bound events,
      // the full initialization path runs instead.
      if (_webView.CoreWebView2 is not null && _webViewEventsBound) {
        _webView.CoreWebView2.Navigate(uri.ToString());
      }
      else {
        _ = InitializeWebViewAsync();
      }
    }
    catch (Exception exception) {
      SessionDiagnostics.Write($"featureWebView=restart_failed feature={FeatureKey} exception={exception.GetType().Name} hresult=0x{exception.HResult:X8}");
      _ = InitializeWebViewAsync();
    }
  }

  private void BuildWebShell() {
    _webView.Dock = DockStyle.Fill;
    _webView.Margin = Padding.Empty;
    _webView.Padding = Padding.Empty;
    _webView.DefaultBackgroundColor = BackColor;
    Controls.Add(_webView);
    Controls.Add(_loadingSurface);
    _loadingSurface.BringToFront();
    _ = InitializeWebViewAsync();
  }

  private async Task InitializeWebViewAsync() {
    // Sets the flag and learns its old value in one step. A second concurrent call sees 1 and
    // returns at once; the finally block clears the flag on every exit.
    if (Interlocked.Exchange(ref _webViewInitializationActive, 1) != 0) {
      return;
    }
    BeginUiLoading();
    SessionDiagnostics.Write($"featureWebView=initialize_start feature={FeatureKey} thread={Environment.CurrentManagedThreadId}");
    try {
      // Each await is capped at eight seconds. A timeout throws into the catch below, which shows
      // the failure overlay, while the shared environment task may still complete and stay cached.
      var environment = await GetFeatureWebViewEnvironmentAsync()
          .WaitAsync(TimeSpan.FromSeconds(8));
      if (IsDisposed) {
        return;
      }
      await _webView
        .EnsureCoreWebView2Async(environment)
        .WaitAsync(TimeSpan.FromSeconds(8));
      if (IsDisposed || _webView.CoreWebView2 is null) {
        return;
      }
      ApplyWebViewZoomPolicy();
      _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
      _webView.CoreWebView2.Settings.AreDevToolsEnabled = _previewMode;
      _webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
      _webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
      _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
      // Handlers are attached only once per control, and the flag stays set across restarts.
      // Dispose uses the same flag to decide whether to detach them.
      if (!_webViewEventsBound) {
        _webViewEventsBound = true;
        _webView.ZoomFactorChanged += HandleZoomFactorChanged;
        _webView.CoreWebView2.WebMessageReceived += HandleWebMessageReceived;
        _webView.CoreWebView2.ProcessFailed += HandleWebProcessFailed;
        _webView.CoreWebView2.ContentLoading += HandleContentLoading;
        _webView.CoreWebView2.NavigationStarting += HandleNavigationStarting;
        _webView.NavigationCompleted += HandleNavigationCompleted;
      }
      // Setting Source starts the first navigation. Readiness is set later by
      // HandleNavigationCompleted, not here.
      _webView.Source = BuildUiUri(true);
      SessionDiagnostics.Write($"featureWebView=initialize_ready feature={FeatureKey} browserPid={_webView.CoreWebView2.BrowserProcessId} thread={Environment.CurrentManagedThreadId}");
    }
    catch (Exception exception) {
      _webReady = false;
      ShowUiFailure();
      SessionDiagnostics.Write($"featureWebView=initialize_failed feature={FeatureKey} exception={exception.GetType().Name} hresult=0x{exception.HResult:X8} message={SanitizeDiagnostic(exception.Message)}");
    }
    finally {
      Interlocked.Exchange(ref _webViewInitializationActive, 0);
    }
  }

  private static Task<CoreWebView2Environment> GetFeatureWebViewEnvironmentAsync() {
    lock (WebEnvironmentSync) {
      // A faulted or canceled task is dropped, so the next call creates a new environment instead
      // of returning the same failure forever.
      if (_webEnvironmentTask is { IsFaulted: true } or { IsCanceled: true }) {
        _webEnvironmentTask = null;
      }
      if (_webEnvironmentTask is not null) {
        return _webEnvironmentTask;
      }
      // An environment variable may override the data folder. The feature panels always use a
      // "FeaturePanels" subfolder beneath it, which is created if missing.
      var baseFolder = Environment.GetEnvironmentVariable("DEMO_BRALEFEN_WEBVIEW2_USER_DATA_FOLDER");
      if (string.IsNullOrWhiteSpace(baseFolder)) {
        baseFolder = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "AlvoMex",
          "WebView2");
      }
      var featureFolder = Path.Combine(baseFolder, "FeaturePanels");
      Directory.CreateDirectory(featureFolder);
      SessionDiagnostics.Write($"featureWebView=environment folder={SanitizeDiagnostic(featureFolder)}");
      return _webEnvironmentTask = CoreWebView2Environment.CreateAsync(null, featureFolder);
    }
  }

  private Uri BuildUiUri(bool cacheBust) {
    // The adaptive touch keyboard loads its own page. Every other key loads the shared panel page,
    // which reads the feature from the query string.
    var entryFile = string.Equals(FeatureKey, "adaptiveTouchKeyboard", StringComparison.OrdinalIgnoreCase)
      ? "adaptive-touch-keyboard.html"
      : "feature-panel.html";
    var html = Path.Combine(AppContext.BaseDirectory, "Assets", "FigmaUi", "ppt-plugin", entryFile);
    // If the asset is missing next to the executable, the path falls back to three directories up,
    // such as a project folder when run from a build output directory.
    if (!File.Exists(html)) {
      html = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "Assets", "FigmaUi", "ppt-plugin", entryFile);
    }
    // The "ui" value is the page file's last-write ticks, so an edited page gets a new URL. When
    // cacheBust is set, the "restart" value in Unix milliseconds makes every restart unique.
    var query =
      "feature=" + Uri.EscapeDataString(FeatureKey) +
      "&lang=" + Uri.EscapeDataString(_uiLanguageProvider()) +
      "&ui=" + File.GetLastWriteTimeUtc(html).Ticks;
    if (cacheBust) {
      query += "&restart=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
    return new UriBuilder(new Uri(Path.GetFullPath(html))) { Query = query }.Uri;
  }

  private string ResolveWindowTitle() {
    // Any language not starting with "en" uses the table title with a fixed prefix. English uses
    // the switch below.
    if (!_uiLanguageProvider().StartsWith("en", StringComparison.OrdinalIgnoreCase)) {
      return "演示云帆 PPT 插件 - " + _spec.Title;
    }
    var title = FeatureKey switch {
      "font" => "Replace Fonts",
      "theme" => "Theme Colors",
      "timeline" => "Animation Timeline",
      "animationLibrary" => "Animation Library",
      "dreamina" => "Dreamina",
      "ocr" => "Extract Text",
      "backgroundRemoval" => "Remove Background",
      "imageEffects" => "Image Tools",
      "similar" => "Similar Select",
      "adaptiveTouchKeyboard" => "Adaptive Touch Keyboard",
      _ => _spec.Title
    };
    return "Demo BraleFen - " + title;
  }

  /// <summary>
  /// Handles window-control messages that are neither load signals nor sent by the host. Close,
  /// minimize and drag types are consumed here; every other type, unparsable JSON, or a missing or
  /// non-string "type" falls through to the host handler.
  /// </summary>
  private void HandleWebMessage(string json) {
    try {
      using var document = JsonDocument.Parse(json);
      var type = document.RootElement.TryGetProperty("type", out var value) && value.ValueKind == JsonValueKind.String
        ? value.GetString()
        : string.Empty;
      switch (type) {
        case "feature-window-close":
          CloseFeature();
          return;
        case "feature-window-minimize":
          // Minimizing is a user action, so the hidden-for-unavailable mark is cleared and
          // RestoreForPowerPoint will not re-show the window.
          _hiddenForPowerPointUnavailable = false;
          WindowState = FormWindowState.Minimized;
          return;
        case "drag-start":
          StartDrag();
          return;
        case "drag-move":
          MoveDrag();
          return;
        case "drag-end":
          EndDrag();
          return;
      }
    }
    catch {
    }
    _messageHandler(json);
  }

  private void StartDrag() {
    _dragStartScreen = Win32.GetCursorScreenPosition();
    _dragStartLocation = Location;
  }

  /// <summary>
  /// The window moves by the cursor's travel since StartDrag. For example, a start cursor of
  /// (500,300) with location (200,100) and a current cursor of (530,290) gives location (230,90).
  /// </summary>
  private void MoveDrag() {
    if (_dragStartScreen is null) {
      return;
    }
    var current = Win32.GetCursorScreenPosition();
    Location = new Point(
      _dragStartLocation.X + current.X - _dragStartScreen.Value.X,
      _dragStartLocation.Y + current.Y - _dragStartScreen.Value.Y);
  }

  private void EndDrag() => _dragStartScreen = null;

  private void ScheduleAutoReload(string reason) {
    if (IsDisposed) {
      return;
    }
    // Process-failure events may arrive off the UI thread, so the call is re-posted to the UI
    // thread. A failure to post, for example during teardown, is ignored.
    if (InvokeRequired) {
      try {
        BeginInvoke(() => ScheduleAutoReload(reason));
      }
      catch {
      }
      return;
    }
    var now = DateTime.UtcNow;
    // Suppressed requests are only logged and not queued. Recovery after a suppression relies on a
    // later failure or on the user's retry.
    if (now - _lastAutoReloadUtc < AutoReloadCooldown) {
      SessionDiagnostics.Write($"featureWebView=recovery_suppressed feature={FeatureKey} reason={SanitizeDiagnostic(reason)} policy=cooldown");
      return;
    }
    if (_automaticReloadCount >= MaximumAutomaticReloads) {
      SessionDiagnostics.Write($"featureWebView=recovery_suppressed feature={FeatureKey} reason={SanitizeDiagnostic(reason)} policy=limit count={_automaticReloadCount}");
      return;
    }
    _lastAutoReloadUtc = now;
    _automaticReloadCount++;
    SessionDiagnostics.Write($"featureWebView=recovery_scheduled feature={FeatureKey} reason={SanitizeDiagnostic(reason)} count={_automaticReloadCount}");
    RestartUiShell();
  }

  private void HandleZoomFactorChanged(object? sender, EventArgs e) => ApplyWebViewZoomPolicy();

  private void HandleWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
    using var document = JsonDocument.Parse(e.WebMessageAsJson);
    // Only "ui-shell-rendered" and "ui-shell-failed" are load signals. The loading state rejects
    // signals whose source does not match the navigation being tracked, so a stale page cannot
    // change the overlay.
    if (document.RootElement.ValueKind == JsonValueKind.Object
        && document.RootElement.TryGetProperty("type", out var controlType)
        && controlType.ValueKind == JsonValueKind.String
        && controlType.GetString() is "ui-shell-rendered" or "ui-shell-failed") {
      if (!_loadingState.Accepts(e.Source)) {
        return;
      }
      if (controlType.GetString() == "ui-shell-failed") {
        ShowUiFailure();
        return;
      }
      // The overlay is removed only when the loading state reports that the load is complete.
      if (_loadingState.CompletePaint(e.Source)) {
        _loadingSurface.Complete();
      }
      return;
    }
    HandleWebMessage(e.WebMessageAsJson);
  }

  private void RetryLoading() {
    // While initialization runs, the overlay is told the retry is deferred instead of starting a
    // second initialization. A manual retry also resets the automatic reload budget.
    if (Interlocked.CompareExchange(ref _webViewInitializationActive, 0, 0) != 0) {
      _loadingSurface.ShowRetryDeferred();
      return;
    }
    _automaticReloadCount = 0;
    RestartUiShell();
  }

  private void BeginUiLoading(string? uri = null, ulong navigationId = 0) {
    // Guards both checks because navigation and failure events can arrive while the form is being
    // torn down.
    if (IsDisposed || Disposing) {
      return;
    }
    _loadingState.Begin(uri, navigationId);
    _loadingSurface.BeginLoading();
  }

  private void ShowUiFailure() {
    if (IsDisposed || Disposing) {
      return;
    }
    _loadingState.Fail();
    _loadingSurface.ShowFailure();
  }

  /// <summary>
  /// Every navigation, including in-page reloads, marks the page not ready and restarts overlay
  /// tracking under this navigation's URI and id.
  /// </summary>
  private void HandleNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e) {
    _webReady = false;
    BeginUiLoading(e.Uri, e.NavigationId);
  }

  private void HandleWebProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e) {
    _webReady = false;
    ShowUiFailure();
    var detail = $"kind={e.ProcessFailedKind} reason={e.Reason} exitCode={e.ExitCode} process={SanitizeDiagnostic(e.ProcessDescription)}";
    SessionDiagnostics.Write($"featureWebView=process_failed feature={FeatureKey} {detail} browserPid={_webView.CoreWebView2?.BrowserProcessId ?? 0}");
    ScheduleAutoReload(detail);
  }

  private void HandleContentLoading(object? sender, CoreWebView2ContentLoadingEventArgs e) => ApplyWebViewZoomPolicy();

  private void HandleNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e) {
    if (!e.IsSuccess) {
      _webReady = false;
      ShowUiFailure();
      SessionDiagnostics.Write($"featureWebView=navigation_failed feature={FeatureKey} status={e.WebErrorStatus} navigationId={e.NavigationId}");
      ScheduleAutoReload($"navigation_{e.WebErrorStatus}");
      return;
    }
    // Zoom is applied immediately and again through a posted call, which runs after the messages
    // already queued on the UI thread.
    ApplyWebViewZoomPolicy();
    _webReady = true;
    if (_loadingState.CompleteNavigation(e.NavigationId)) {
      _loadingSurface.Complete();
    }
    // A successful load restores the full automatic reload budget.
    _automaticReloadCount = 0;
    SessionDiagnostics.Write($"featureWebView=navigation_ready feature={FeatureKey} navigationId={e.NavigationId}");
    _readyHandler(FeatureKey);
    try {
      BeginInvoke(ApplyWebViewZoomPolicy);
    }
    catch {
    }
    // A reusable panel that finished loading while hidden is suspended right away instead of
    // staying active.
    if (!Visible && ShouldSuspendWhenHidden) {
      _ = _webViewSuspension.RequestSuspendAsync();
    }
  }
  /// <summary>
  /// Recomputes the size for the screen at referencePoint. If size and both scales are unchanged
  /// within 0.001, only the viewport is refreshed.
  /// </summary>
  private void ApplyResponsiveSize(Point referencePoint, bool preserveCenter) {
    // The center is captured before resizing. For example, Left 100 and Width 400 give a center X
    // of 300, and a new width of 500 then moves Left to 50.
    var center = new Point(Left + (Width / 2), Top + (Height / 2));
    var nextSize = ResolveClientSize(referencePoint, out var fitScale, out var nativeScale);
    if (ClientSize == nextSize && Math.Abs(_fitScale - fitScale) < 0.001 && Math.Abs(_nativeScale - nativeScale) < 0.001) {
      RefreshWebViewViewport();
      return;
    }
    _fitScale = fitScale;
    _nativeScale = nativeScale;
    // The size limits are pinned to the old outer size, so they must be cleared before ClientSize
    // changes or the new size would be clamped back. They are then pinned to the new size.
    MinimumSize = Size.Empty;
    MaximumSize = Size.Empty;
    ClientSize = nextSize;
    MinimumSize = Size;
    MaximumSize = Size;
    if (preserveCenter) {
      Location = new Point(center.X - (Width / 2), center.Y - (Height / 2));
    }
    RefreshWebViewViewport();
    ApplyRoundedRegion();
  }

  /// <summary>
  /// Re-fits the browser control to the client area, reapplies zoom, and fires a DOM resize event
  /// so the page can re-lay out.
  /// </summary>
  private void RefreshWebViewViewport() {
    if (_webView.IsDisposed) {
      return;
    }
    _webView.Bounds = ClientRectangle;
    _webView.PerformLayout();
    ApplyWebViewZoomPolicy();
    if (_webView.CoreWebView2 is null) {
      return;
    }
    try {
      _webView.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('resize'));");
    }
    catch {
    }
  }

  private Point ResolvePowerPointReferencePoint(nint powerPointWindow) {
    var root = Win32.GetRootWindow(powerPointWindow);
    // Uses the center of the root frame window when it is a PowerPoint frame and its rectangle can
    // be read. For example, a frame of (0,0)-(1920,1080) gives (960,540). Otherwise it uses the
    // current display point.
    if (Win32.IsPowerPointFrameWindow(root) && Win32.GetWindowRect(root, out var frame)) {
      return new Point(frame.Left + ((frame.Right - frame.Left) / 2), frame.Top + ((frame.Bottom - frame.Top) / 2));
    }
    return CurrentDisplayReferencePoint;
  }

  private Size ResolveClientSize(Point point, out double fitScale, out double nativeScale) {
    var workingArea = Screen.FromPoint(point).WorkingArea;
    var responsive = ResponsiveWindowSizing.Resolve(
      _spec.ClientSize.Width,
      _spec.ClientSize.Height,
      workingArea.Width,
      workingArea.Height,
      Win32.GetEffectiveDpiForPoint(point) / DesignDpi,
      ScreenMargin,
      1.0,
      1.0,
      0.10);
    fitScale = responsive.FitScale;
    nativeScale = responsive.NativeScale;
    return new Size(responsive.Width, responsive.Height);
  }

  /// <summary>
  /// Drives the browser zoom from _fitScale through the scale policy. The call is skipped during
  /// its own ZoomFactor change and when the zoom is already within 0.001 of the target; a rejected
  /// zoom set is ignored.
  /// </summary>
  private void ApplyWebViewZoomPolicy() {
    if (_restoringZoomFactor) {
      return;
    }
    var target = WebViewScalePolicy.ForDpiScaledWindow(_fitScale, 0.5);
    if (Math.Abs(_webView.ZoomFactor - target) < 0.001) {
      return;
    }
    try {
      _restoringZoomFactor = true;
      _webView.ZoomFactor = target;
    }
    catch {
    }
    finally {
      _restoringZoomFactor = false;
    }
  }

  private void DetachFromPowerPointOwner() {
    // Without a usable native window, only the recorded owner is cleared and no Win32 call is
    // made.
    if (_previewMode || IsDisposed || !IsHandleCreated) {
      _attachedPowerPointWindow = nint.Zero;
      return;
    }
    if (_attachedPowerPointWindow == nint.Zero) {
      return;
    }
    Win32.SetWindowOwner(Handle, nint.Zero);
    _attachedPowerPointWindow = nint.Zero;
    SessionDiagnostics.Write($"featurePanel=owner_detached feature={FeatureKey} hwnd=0x{Handle.ToInt64():X}");
  }
  /// <summary>
  /// Timeline and animationLibrary are the only keys treated as independent desktop features,
  /// compared without regard to case.
  /// </summary>
  private static bool IsIndependentDesktopFeature(string featureKey) =>
    string.Equals(featureKey, "timeline", StringComparison.OrdinalIgnoreCase) ||
    string.Equals(featureKey, "animationLibrary", StringComparison.OrdinalIgnoreCase);

  private static bool IsPowerPointCompanionFeature(string featureKey) =>
    string.Equals(featureKey, "timeline", StringComparison.OrdinalIgnoreCase) ||
    string.Equals(featureKey, "animationLibrary", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Flattens CR and LF to spaces, trims, and caps the result at 240 characters so each diagnostic
  /// stays on one line. Null or whitespace gives an empty string.
  /// </summary>
  private static string SanitizeDiagnostic(string? value) {
    if (string.IsNullOrWhiteSpace(value)) {
      return string.Empty;
    }
    const int MaximumLength = 240;
    var normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    return normalized.Length <= MaximumLength ? normalized : normalized[..MaximumLength];
  }

  /// <summary>
  /// Counts as visible only when the overlap with some screen's working area is at least 80 pixels
  /// wide and ScreenMargin (48) pixels tall.
  /// </summary>
  private static bool IsVisibleOnAnyScreen(Rectangle bounds) =>
    Screen.AllScreens.Any(screen => {
      var workingArea = screen.WorkingArea;
      var intersection = Rectangle.Intersect(workingArea, bounds);
      return intersection.Width >= 80 && intersection.Height >= ScreenMargin;
    });

  private void ApplyRoundedRegion() {
    if (ClientSize.Width <= 0 || ClientSize.Height <= 0) {
      return;
    }
    using var path = new GraphicsPath();
    var bounds = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
    // The radius scales with _nativeScale and is at least 4 and at most half the shorter side,
    // then doubled into the arc diameter. For example, at scale 1.5 it is 18, giving a 36-pixel
    // arc.
    var radius = Math.Min(Math.Max(4, (int)Math.Round(CornerRadius * _nativeScale)), Math.Min(bounds.Width, bounds.Height) / 2) * 2;
    path.AddArc(bounds.Left, bounds.Top, radius, radius, 180, 90);
    path.AddArc(bounds.Right - radius, bounds.Top, radius, radius, 270, 90);
    path.AddArc(bounds.Right - radius, bounds.Bottom - radius, radius, radius, 0, 90);
    path.AddArc(bounds.Left, bounds.Bottom - radius, radius, radius, 90, 90);
    path.CloseFigure();
    // The previous region is disposed before the new one is assigned, since the form does not free
    // a region it is given.
    Region?.Dispose();
    Region = new Region(path);
  }

  protected override void Dispose(bool disposing) {
    if (disposing) {
      SessionDiagnostics.Write($"featurePanel=disposing feature={FeatureKey} hwnd=0x{(IsHandleCreated ? Handle.ToInt64() : 0):X}");
      _webReady = false;
      _webViewSuspension.Dispose();
      // Handlers are detached only if InitializeWebViewAsync bound them. Each step is wrapped on
      // its own so one failure cannot stop the remaining teardown.
      if (_webViewEventsBound) {
        _webViewEventsBound = false;
        try { _webView.ZoomFactorChanged -= HandleZoomFactorChanged; } catch { }
        try { _webView.NavigationCompleted -= HandleNavigationCompleted; } catch { }
        if (_webView.CoreWebView2 is { } core) {
          try { core.WebMessageReceived -= HandleWebMessageReceived; } catch { }
          try { core.ProcessFailed -= HandleWebProcessFailed; } catch { }
          try { core.ContentLoading -= HandleContentLoading; } catch { }
          try { core.NavigationStarting -= HandleNavigationStarting; } catch { }
          try { core.Stop(); } catch { }
        }
      }
      try { _webView.Stop(); } catch { }
      try { Controls.Remove(_webView); } catch { }
      try { _webView.Dispose(); } catch { }
      // The region is detached from the form before it is disposed, so the form never holds a
      // disposed region.
      var region = Region;
      Region = null;
      try { region?.Dispose(); } catch { }
      try { _windowFont.Dispose(); } catch { }
    }
    base.Dispose(disposing);
  }

  /// <summary>
  /// Fallback title and design client size at 96 DPI for one feature key.
  /// </summary>
  private sealed record FeatureWindowSpec(string Title, Size ClientSize);
}
