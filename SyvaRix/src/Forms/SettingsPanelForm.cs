using System.Text.Json;
using AlvoMex.Presentation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyvaRix.Models;
using SyvaRix.Session;

namespace SyvaRix.Forms;

// The settings window: a borderless WebView2 window with the shell's settings page, centred on the
// screen of the PowerPoint window it is shown for. Page messages go to MainForm's handler; the page's
// close message closes the window (in a session the close binder turns that into hide-and-notify).
internal sealed class SettingsPanelForm : Form {
  private static readonly Size DesignSize = new(777, 388);
  private readonly WebView2 _webView = new();
  private readonly Action<string> _messageHandler;
  private readonly Action _readyHandler;
  private readonly PresentationHostKind _hostKind;
  private readonly bool _previewMode;
  private Task? _initialization;
  private bool _webReady;

  public SettingsPanelForm(Icon? appIcon, bool previewMode, Action<string> messageHandler, Action readyHandler, AppSettings settings, PresentationHostKind hostKind) {
    _messageHandler = messageHandler;
    _readyHandler = readyHandler;
    _hostKind = hostKind;
    _previewMode = previewMode;
    Text = ProductInfo.PluginTitle + " - 设置";
    Icon = appIcon;
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.Manual;
    ShowInTaskbar = true;
    ClientSize = DesignSize;
    _webView.Dock = DockStyle.Fill;
    Controls.Add(_webView);
  }

  public bool WebReady => _webReady && _webView.CoreWebView2 is not null;

  public void ShowSettings(nint ownerWindow) {
    var area = Screen.FromHandle(ownerWindow != 0 ? ownerWindow : Handle).WorkingArea;
    Location = new Point(area.Left + ((area.Width - Width) / 2), area.Top + ((area.Height - Height) / 2));
    if (WindowState == FormWindowState.Minimized) {
      WindowState = FormWindowState.Normal;
    }
    Show();
    Activate();
    _initialization ??= InitializeWebViewAsync();
  }

  public void ExecuteUiScript(string script) {
    if (WebReady) {
      _ = _webView.CoreWebView2.ExecuteScriptAsync(script);
    }
  }

  private async Task InitializeWebViewAsync() {
    try {
      var folder = Environment.GetEnvironmentVariable("DEMO_BRALEFEN_WEBVIEW2_USER_DATA_FOLDER");
      if (string.IsNullOrWhiteSpace(folder)) {
        folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlvoMex", "WebView2");
      }
      folder = Path.Combine(folder, "Settings");
      Directory.CreateDirectory(folder);
      await _webView.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, folder));
      if (IsDisposed || _webView.CoreWebView2 is null) {
        return;
      }
      _webView.CoreWebView2.Settings.AreDevToolsEnabled = _previewMode;
      _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
      _webView.CoreWebView2.WebMessageReceived += (_, e) => HandleWebMessage(e.WebMessageAsJson);
      _webView.NavigationCompleted += HandleNavigationCompleted;
      _webView.CoreWebView2.Navigate(BuildUiUri().AbsoluteUri);
    }
    catch (Exception exception) {
      _initialization = null;
      SessionDiagnostics.Write($"settingsWebView=initialize_failed exception={exception.GetType().Name}");
    }
  }

  private void HandleNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e) {
    _webReady = e.IsSuccess;
    SessionDiagnostics.Write($"settingsWebView=navigation ok={e.IsSuccess} status={e.WebErrorStatus}");
    if (_webReady) {
      _readyHandler();
    }
  }

  private void HandleWebMessage(string json) {
    try {
      using var document = JsonDocument.Parse(json);
      if (document.RootElement.TryGetProperty("type", out var type)
        && type.ValueKind == JsonValueKind.String
        && type.GetString() is "settings-window-close" or "feature-window-close") {
        Close();
        return;
      }
    }
    catch (JsonException) {
    }
    _messageHandler(json);
  }

  private Uri BuildUiUri() {
    var html = Path.Combine(AppContext.BaseDirectory, "Assets", "FigmaUi", "ppt-plugin", "settings-panel.html");
    var query = "host=" + Uri.EscapeDataString(PresentationHosts.ToProtocolValue(_hostKind)) +
      "&version=" + Uri.EscapeDataString(ProductInfo.Version);
    return new UriBuilder(new Uri(Path.GetFullPath(html))) { Query = query }.Uri;
  }
}
