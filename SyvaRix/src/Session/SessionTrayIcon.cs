/*
 * Builds the tray icon and its context menu. The menu items and a double-click only raise events
 * that the session subscribes to. The Alt takeover check item mirrors the shared settings object,
 * both on construction and whenever the menu opens, and only clicks by the user raise
 * AltTakeoverChanged. Each notification is written to the diagnostics log and then shown as a
 * balloon.
 */
using SyvaRix.Models;
using SyvaRix.Utilities;

namespace SyvaRix.Session;

/// <summary>The session's notification-area icon, its menu and its balloon notifications.</summary>
internal sealed class SessionTrayIcon : IDisposable
{
    /// <summary>
    /// Passed as the timeout to ShowBalloonTip.
    /// </summary>
    private const int NotificationMilliseconds = 2400;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _altTakeoverItem;

    public SessionTrayIcon(AppSettings settings)
    {
        _menu = new ContextMenuStrip();
        // This item is disabled, so it only shows the title.
        _menu.Items.Add(new ToolStripMenuItem(ProductInfo.PluginTitle) { Enabled = false, Tag = "brand" });
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("打开设置", null, (_, e) => OpenSettingsRequested?.Invoke(this, e)));
        _menu.Items.Add(new ToolStripMenuItem("打开圆环菜单", null, (_, e) => OpenRadialRequested?.Invoke(this, e)));
        // With CheckOnClick, a click flips Checked, and CheckedChanged passes the new value on.
        _altTakeoverItem = new ToolStripMenuItem("屏蔽 PowerPoint Alt 菜单") { CheckOnClick = true };
        _altTakeoverItem.CheckedChanged += (_, _) => AltTakeoverChanged?.Invoke(_altTakeoverItem.Checked);
        _menu.Items.Add(_altTakeoverItem);
        _menu.Items.Add(new ToolStripMenuItem("检查更新", null, (_, e) => CheckForUpdatesRequested?.Invoke(this, e)));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("重启演示云帆", null, (_, e) => RestartRequested?.Invoke(this, e)));
        _menu.Items.Add(new ToolStripMenuItem("退出", null, (_, e) => ExitRequested?.Invoke(this, e)));
        BraleFenTrayMenu.Configure(_menu);
        // Sets the initial state without raising AltTakeoverChanged; no handler is attached yet in
        // any case.
        SetAltTakeoverEnabled(settings.AltTakeoverEnabled);
        // The settings window changes the Alt takeover as well (the session's shared settings): the menu shows it when it opens.
        _menu.Opening += (_, _) => SetAltTakeoverEnabled(settings.AltTakeoverEnabled);
        _icon = new NotifyIcon
        {
            Icon = AppIconLoader.Load(16),
            Text = ProductInfo.DisplayName,
            ContextMenuStrip = _menu,
            Visible = true
        };
        // A double-click does the same as the open-settings item.
        _icon.DoubleClick += (_, e) => OpenSettingsRequested?.Invoke(this, e);
    }

    public event EventHandler? OpenSettingsRequested;

    public event EventHandler? OpenRadialRequested;

    public event EventHandler? RestartRequested;

    public event EventHandler? ExitRequested;

    public event EventHandler? CheckForUpdatesRequested;

    public event Action<bool>? AltTakeoverChanged;

    /// <summary>Shows the state without raising AltTakeoverChanged.</summary>
    public void SetAltTakeoverEnabled(bool enabled)
    {
        // The handlers are detached for the assignment, so the CheckedChanged it causes reaches no
        // one; the handlers are then put back. CheckedChanged fires only when the value actually
        // changes.
        var handlers = AltTakeoverChanged;
        AltTakeoverChanged = null;
        _altTakeoverItem.Checked = enabled;
        AltTakeoverChanged = handlers;
    }

    public void ShowReadyNotification()
    {
        Notify("演示云帆已在后台就绪", ToolTipIcon.Info);
    }

    public void ShowRestartedNotification()
    {
        Notify("演示云帆已重新启动", ToolTipIcon.Info);
    }

    public void ShowRestartFailedNotification()
    {
        Notify("无法创建重启任务，请手动退出后重新打开演示云帆", ToolTipIcon.Warning);
    }

    public void ShowUpdateAvailableNotification(string version)
    {
        Notify($"发现新版本 {version}，可在设置中更新", ToolTipIcon.Info);
    }

    private void Notify(string text, ToolTipIcon icon)
    {
        SessionDiagnostics.Write($"tray notification=\"{text}\"");
        // The log entry is written even if Windows does not show the balloon.
        _icon.ShowBalloonTip(NotificationMilliseconds, ProductInfo.PluginTitle, text, icon);
    }

    public void Dispose()
    {
        // The icon is hidden before Dispose so that it leaves the notification area straight away.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
