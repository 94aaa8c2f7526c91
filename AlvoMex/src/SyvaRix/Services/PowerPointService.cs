/*
 * Connects the service to a running presentation host over COM and diagnoses that link.
 * ConnectToWindow maps a window handle to its root frame, keeps the current application object
 * when it is alive and fits the requested window, and otherwise, unless a backoff is active,
 * clears the state and resolves the application from the window's native object before falling
 * back to Connect. CheckAndRepairConnection counts host processes, picks a usable frame window,
 * resets the connection and reconnects, then probes ActiveWindow and Selection. Each check is
 * recorded as a report step with a message and a hint.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SyvaRix.Models;
using SyvaRix.Utilities;
using AlvoMex.Presentation;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        /// <summary>
        /// Returns true once Application is alive. A zero handle means no window is preferred.
        /// </summary>
        public bool ConnectToWindow(IntPtr pptWindow, bool createIfMissing = false)
        {
            if (pptWindow != IntPtr.Zero)
            {
                // A child handle is mapped to its top-level frame. When GetRootWindow returns
                // zero, the handle passed in is kept.
                IntPtr rootWindow = Win32.GetRootWindow(pptWindow);
                if (rootWindow != IntPtr.Zero)
                {
                    pptWindow = rootWindow;
                }

                // A handle that is not a frame of HostKind becomes zero, so the rest of the method
                // treats it as if no window had been given.
                if (!Win32.IsPresentationFrameWindow(pptWindow, HostKind))
                {
                    pptWindow = IntPtr.Zero;
                }
            }

            lock (_connectionSync)
            {
                if (IsApplicationAlive(Application))
                {
                    IntPtr connectedWindow = NormalizeWindowHandle(ConnectedWindowHandle);
                    IntPtr preferred = NormalizeWindowHandle(pptWindow);
                    // Only a preferred window that belongs to another process forces a reconnect.
                    // For example, with preferred zero, the existing object is kept and its own
                    // window handle is read back.
                    if (preferred == IntPtr.Zero || connectedWindow == IntPtr.Zero || connectedWindow == preferred || AreSameProcessWindows(connectedWindow, preferred))
                    {
                        ConnectedWindowHandle = preferred != IntPtr.Zero ? preferred : ReadApplicationWindowHandle(Application);
                        MarkConnectionSuccess();
                        return true;
                    }
                }

                // The backoff is checked only after reuse fails, so a live connection still
                // returns true. A call made during the backoff returns false and leaves the old
                // state in place.
                if (IsInConnectionBackoff())
                {
                    return false;
                }

                // State is cleared before any new attempt, so a failed attempt leaves no stale
                // object behind.
                Application = null;
                ConnectedWindowHandle = IntPtr.Zero;

                if (pptWindow != IntPtr.Zero)
                {
                    object fromWindow = TryResolvePowerPointApplication(ComHelpers.GetOfficeNativeObject(pptWindow));
                    if (IsApplicationAlive(fromWindow))
                    {
                        Application = fromWindow;
                        ConnectedWindowHandle = pptWindow;
                        MarkConnectionSuccess();
                        return true;
                    }
                }

                return Connect(createIfMissing);
            }
        }

        public PowerPointConnectionReport CheckAndRepairConnection(IntPtr preferredWindow, bool createIfMissing = false)
        {
            var report = new PowerPointConnectionReport();
            report.PowerPointProcessCount = CountHostProcesses();
            report.PowerPointProcessFound = report.PowerPointProcessCount > 0;
            report.PowerPointForeground = IsHostForeground();

            IntPtr ppt = preferredWindow;
            // If the window passed in is not a visible, non-minimized frame, the service looks up
            // its own visible application window.
            if (!Win32.IsPresentationFrameWindow(ppt, HostKind) || !Win32.IsWindowVisible(ppt) || Win32.IsWindowMinimized(ppt))
            {
                ppt = GetApplicationWindowHandle(allowHiddenWindow: false);
            }

            report.WindowHandle = ppt;
            // This is re-checked after the fallback, because the fallback handle may also be
            // unusable, for example zero.
            report.VisibleWindowFound = Win32.IsPresentationFrameWindow(ppt, HostKind) && Win32.IsWindowVisible(ppt) && !Win32.IsWindowMinimized(ppt);
            report.AddStep(
                report.PowerPointProcessFound,
                report.PowerPointProcessFound ? "检测到 " + _host.DisplayName + " 进程 " + report.PowerPointProcessCount + " 个" : "未检测到 " + _host.DisplayName + " 进程",
                report.PowerPointProcessFound ? "进程存在" : "先打开 " + _host.DisplayName + "，并进入普通编辑窗口");
            report.AddStep(
                report.VisibleWindowFound,
                report.VisibleWindowFound ? "已找到可用的 " + _host.DisplayName + " 窗口" : "未找到可用的 " + _host.DisplayName + " 窗口",
                report.VisibleWindowFound ? "窗口可绑定" : "请取消最小化 " + _host.DisplayName + "，关闭启动页或弹窗");

            ResetConnection();
            bool repaired = false;
            if (report.VisibleWindowFound)
            {
                repaired = ConnectToWindow(ppt, false);
                report.AddStep(
                    repaired,
                    repaired ? "已通过 PPT 窗口恢复 COM 连接" : "无法通过 PPT 窗口恢复 COM 连接",
                    repaired ? "窗口对象连接成功" : "可能是权限级别不一致，或 Office 当前窗口未暴露对象模型");
            }

            // Connect runs only when the window path failed or was skipped.
            bool connected = repaired || Connect(createIfMissing);
            report.ComConnected = connected;
            // Since connected already includes repaired, Repaired always equals connected.
            report.Repaired = repaired || connected;
            report.AddStep(
                connected,
                connected ? _host.DisplayName + " COM 对象连接正常" : _host.DisplayName + " COM 对象连接失败",
                connected ? "COM 可访问" : "请确认插件和 " + _host.DisplayName + " 的权限级别一致");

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

            // Selection readiness is reported but does not affect Connected.
            report.Connected = report.ComConnected && report.ActiveWindowReady;
            report.Summary = report.Connected ? "连接已恢复" : "连接未完全恢复";
            report.Recommendations = BuildConnectionRecommendations(report).ToArray();
            return report;
        }

        public bool IsPowerPointForeground()
        {
            return IsHostForeground();
        }
    
        public bool IsHostForeground()
        {
            // The foreground handle is not mapped to its root here, unlike in ConnectToWindow, so
            // a focused non-frame window gives false.
            IntPtr foreground = Win32.GetForegroundWindow();
            return Win32.IsPresentationFrameWindow(foreground, HostKind);
        }

        /// <summary>
        /// Counts are summed over every configured process name. A name whose lookup throws is
        /// skipped, and each Process object is disposed after it is counted.
        /// </summary>
        private int CountHostProcesses()
        {
            int count = 0;
            foreach (string processName in _host.ProcessNames)
            {
                System.Diagnostics.Process[] processes;
                try { processes = System.Diagnostics.Process.GetProcessesByName(processName); }
                catch { continue; }
                count += processes.Length;
                foreach (System.Diagnostics.Process process in processes) process.Dispose();
            }

            return count;
        }

        public bool IsTextEditingFast()
        {
            // Any state other than Editing gives false.
            return GetTextEditingState(false) == TextEditingState.Editing;
        }
    }
}
