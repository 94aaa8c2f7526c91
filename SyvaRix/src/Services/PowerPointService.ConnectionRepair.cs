/*
 * Checks and restores the link to a running presentation host, recording each check as a pass/fail
 * step with a hint in a connection report. The repair path counts host processes and picks a
 * usable frame window. It then drops the current connection, tries to bind through that window,
 * and falls back to a generic connect. Finally it probes ActiveWindow and Selection. Helpers keep
 * a failure timestamp for a reconnect backoff, release COM references, test whether a late-bound
 * application object still answers, and reduce a window handle to its root.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AlvoMex.Presentation;
using SyvaRix.Utilities;

namespace SyvaRix.Services;

public sealed partial class PowerPointService {
    public PowerPointConnectionReport CheckAndRepairConnection(IntPtr preferredWindow, bool createIfMissing = false) {
        var report = new PowerPointConnectionReport();
        report.PowerPointProcessCount = CountHostProcesses();
        report.PowerPointProcessFound = report.PowerPointProcessCount > 0;
        report.PowerPointForeground = IsHostForeground();

        var window = preferredWindow;
        // The caller's window is replaced if it fails any of the three checks: it must be a host
        // frame, visible and not minimized.
        if (!Win32.IsPresentationFrameWindow(window, HostKind) || !Win32.IsWindowVisible(window) || Win32.IsWindowMinimized(window)) {
            window = GetApplicationWindowHandle(false);
        }
        report.WindowHandle = window;
        // The checks are repeated because the looked-up fallback handle can be just as unusable,
        // for example zero when no frame exists.
        report.VisibleWindowFound = Win32.IsPresentationFrameWindow(window, HostKind)
            && Win32.IsWindowVisible(window)
            && !Win32.IsWindowMinimized(window);

        report.AddStep(
            report.PowerPointProcessFound,
            report.PowerPointProcessFound ? $"检测到 {_host.DisplayName} 进程 {report.PowerPointProcessCount} 个" : $"未检测到 {_host.DisplayName} 进程",
            report.PowerPointProcessFound ? "进程存在" : $"先打开 {_host.DisplayName}，并进入普通编辑窗口");
        report.AddStep(
            report.VisibleWindowFound,
            report.VisibleWindowFound ? $"已找到可用的 {_host.DisplayName} 窗口" : $"未找到可用的 {_host.DisplayName} 窗口",
            report.VisibleWindowFound ? "窗口可绑定" : $"请取消最小化 {_host.DisplayName}，关闭启动页或弹窗");

        // The reset runs on every call, before either reconnect attempt, even when no process or
        // window was found.
        ResetConnection();

        var recoveredByWindow = false;
        if (report.VisibleWindowFound) {
            recoveredByWindow = ConnectToWindow(window, false);
            report.AddStep(
                recoveredByWindow,
                recoveredByWindow ? "已通过 PPT 窗口恢复 COM 连接" : "无法通过 PPT 窗口恢复 COM 连接",
                recoveredByWindow ? "窗口对象连接成功" : "可能是权限级别不一致，或 Office 当前窗口未暴露对象模型");
        }

        // Because of the short-circuit, the generic connect runs only when window binding failed
        // or was skipped. createIfMissing is passed through only on this path.
        var recoveredByGeneric = recoveredByWindow || Connect(createIfMissing);
        report.ComConnected = recoveredByGeneric;
        // This always equals recoveredByGeneric, since that value already includes
        // recoveredByWindow.
        report.Repaired = recoveredByWindow || recoveredByGeneric;
        report.AddStep(
            recoveredByGeneric,
            recoveredByGeneric ? $"{_host.DisplayName} COM 对象连接正常" : $"{_host.DisplayName} COM 对象连接失败",
            recoveredByGeneric ? "COM 可访问" : $"请确认插件和 {_host.DisplayName} 的权限级别一致");

        report.ActiveWindowReady = TryReadActiveWindow();
        report.AddStep(
            report.ActiveWindowReady,
            report.ActiveWindowReady ? "ActiveWindow 可访问" : "ActiveWindow 暂不可访问",
            report.ActiveWindowReady ? "编辑窗口可访问" : "请关闭 PowerPoint 模态弹窗，或打开一个演示文稿编辑页");

        report.SelectionReady = TryReadSelection();
        report.AddStep(
            report.SelectionReady,
            report.SelectionReady ? "Selection 可访问，快捷键链路可用" : "Selection 暂不可访问",
            report.SelectionReady ? "选择对象链路正常" : "切回普通视图，点一下幻灯片画布后再试");

        // Selection is not required here, so a failed Selection probe only adds a failed step and
        // feeds the recommendations.
        report.Connected = report.ComConnected && report.ActiveWindowReady;
        report.Summary = report.Connected ? "连接已恢复" : "连接未完全恢复";
        report.Recommendations = BuildConnectionRecommendations(report).ToArray();
        return report;
    }

    public bool IsPowerPointForeground() {
        return IsHostForeground();
    }

    public bool IsHostForeground() {
        return Win32.IsPresentationFrameWindow(Win32.GetForegroundWindow(), HostKind);
    }

    private int CountHostProcesses() {
        var total = 0;
        foreach (var processName in _host.ProcessNames) {
            Process[] processes;
            // If one process name cannot be looked up, it is skipped so the remaining names still
            // count. Each Process is disposed right away because only the count is kept.
            try { processes = Process.GetProcessesByName(processName); }
            catch { continue; }

            total += processes.Length;
            foreach (var process in processes) {
                process.Dispose();
            }
        }

        return total;
    }

    public bool IsTextEditingFast() {
        return GetTextEditingState(false) == TextEditingState.Editing;
    }

    /// <summary>
    /// There are three independent probes, each in its own try, and the first that succeeds returns
    /// true. A blank name or a name without "PowerPoint" falls through to the next probe rather
    /// than returning false. Only the last probe failing gives false.
    /// </summary>
    private static bool IsApplicationAlive(dynamic app) {
        if (app == null) return false;

        try {
            var name = Convert.ToString(app.Name);
            if (!string.IsNullOrWhiteSpace(name) && name.Contains("PowerPoint", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        } catch {
        }

        try {
            var presentationCount = app.Presentations.Count;
            var commandBarCount = app.CommandBars.Count;
            return true;
        } catch {
        }

        try {
            var hwnd = Convert.ToInt64(app.HWND);
            var windowCount = app.Windows.Count;
            return true;
        } catch {
            return false;
        }
    }

    private static void ReleaseComReference(object value) {
        if (value == null) return;
        try {
            if (Marshal.IsComObject(value)) {
                Marshal.ReleaseComObject(value);
            }
        } catch {
        }
    }

    private bool IsInConnectionBackoff() {
        // DateTime.MinValue means no failure is recorded. A failure at time T keeps this true
        // until ConnectionFailureBackoff has passed since T.
        return _lastConnectionFailureUtc != DateTime.MinValue && DateTime.UtcNow - _lastConnectionFailureUtc < ConnectionFailureBackoff;
    }

    private void MarkConnectionSuccess() {
        _lastConnectionFailureUtc = DateTime.MinValue;
    }

    private void MarkConnectionFailure() {
        _lastConnectionFailureUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// A zero or destroyed handle gives zero. Otherwise the root ancestor is returned, or the
    /// handle itself when the root lookup yields zero.
    /// </summary>
    private static IntPtr NormalizeWindowHandle(IntPtr window) {
        if (window == IntPtr.Zero || !Win32.IsWindow(window)) {
            return IntPtr.Zero;
        }

        var root = Win32.GetRootWindow(window);
        return root != IntPtr.Zero ? root : window;
    }
}
