/*
 * Low-level probes behind connection diagnostics and shortcut gating. They read a host window
 * handle, check whether two windows share a process, and recover the Application object from
 * another COM object. They also test whether the active window and its selection can be read.
 * BuildConnectionRecommendations turns a PowerPointConnectionReport into user-facing advice stage
 * by stage, and IsShortcutScopeActive combines a foreground check with the same window and
 * selection probes. The probes swallow COM exceptions and report failure as false, null or a zero
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using AlvoMex.Presentation;
using SyvaRix.Utilities;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Returns IntPtr.Zero for null, a zero HWND or any COM failure. Non-zero values pass through
    /// NormalizeWindowHandle.
    /// </summary>
    private static nint ReadApplicationWindowHandle(object app)
    {
        if (app is null)
            return IntPtr.Zero;

        try
        {
            dynamic powerPoint = app;
            var hwnd = Convert.ToInt64(powerPoint.HWND);
            if (hwnd != 0)
                return NormalizeWindowHandle((nint)hwnd);
        }
        catch
        {
        }

        return IntPtr.Zero;
    }

    private static bool AreSameProcessWindows(nint first, nint second)
    {
        if (first == IntPtr.Zero || second == IntPtr.Zero)
            return false;

        var firstProcessId = Win32.GetWindowProcessIdValue(first);
        var secondProcessId = Win32.GetWindowProcessIdValue(second);
        // A process Id of 0 means the lookup failed, so two failed lookups are not treated as the
        // same process.
        return firstProcessId != 0 && firstProcessId == secondProcessId;
    }

    /// <summary>
    /// Walks up the object model: the object itself, its Application, Parent.Application, then
    /// Parent.Parent.Application. It returns the first one IsApplicationAlive accepts, or null.
    /// </summary>
    private static object? TryResolvePowerPointApplication(object? native)
    {
        if (native is null)
            return null;

        if (IsApplicationAlive(native))
            return native;

        var current = native;
        try
        {
            dynamic powerPoint = current;
            var candidate = powerPoint.Application;
            if (IsApplicationAlive(candidate))
                return candidate;
        }
        catch
        {
        }

        try
        {
            dynamic powerPoint = current;
            var candidate = powerPoint.Parent.Application;
            if (IsApplicationAlive(candidate))
                return candidate;
        }
        catch
        {
        }

        try
        {
            dynamic powerPoint = current;
            var candidate = powerPoint.Parent.Parent.Application;
            if (IsApplicationAlive(candidate))
                return candidate;
        }
        catch
        {
        }

        return null;
    }

    private bool TryReadActiveWindow()
    {
        try
        {
            if (!Connect(false))
                return false;

            dynamic powerPoint = Application!;
            var activeWindow = powerPoint.ActiveWindow;
            // A null active window counts as not ready.
            return activeWindow != null;
        }
        catch
        {
            return false;
        }
    }

    private bool TryReadSelection()
    {
        try
        {
            if (!Connect(false))
                return false;

            dynamic powerPoint = Application!;
            // Reading Selection.Type is the probe itself: the property read either succeeds or
            // throws, and a throw reports the selection as not ready.
            _ = powerPoint.ActiveWindow.Selection.Type;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private IEnumerable<string> BuildConnectionRecommendations(PowerPointConnectionReport report)
    {
        // Most messages require the previous stage to have succeeded and the next one to have
        // failed, so a report stuck at one stage gets that stage's advice. The final message is
        // added whenever the report says it is connected.
        if (!report.PowerPointProcessFound)
            yield return $"未检测到 {_host.DisplayName} 进程：请先打开演示文稿编辑窗口。";

        if (report.PowerPointProcessFound && !report.VisibleWindowFound)
            yield return $"{_host.DisplayName} 可能被最小化、停在启动页或被弹窗挡住：打开普通编辑窗口后重试。";

        if (report.VisibleWindowFound && !report.ComConnected)
        {
            yield return "插件和 " + _host.DisplayName + " 权限级别可能不一致：请使用相同权限运行。";
            yield return "宿主 COM 临时不可访问：退出演示云帆后重新打开宿主。";
        }

        if (report.ComConnected && !report.ActiveWindowReady)
            yield return $"{_host.DisplayName} 当前可能处于文件恢复、另存为等模态窗口：关闭弹窗后重试。";

        if (report.ActiveWindowReady && !report.SelectionReady)
            yield return "当前不在普通编辑画布：切回普通视图，点一下幻灯片画布再重试。";

        if (report.Connected)
            yield return "连接已恢复。后续如果再次断开，优先检查 PPT 是否被最小化、是否有弹窗、是否权限不一致。";
    }

    public bool IsShortcutScopeActive()
    {
        try
        {
            // Shortcuts apply only while the host's frame window is in the foreground, and this is
            // checked before any COM call.
            if (!Win32.IsPresentationFrameWindow(Win32.GetForegroundWindow(), HostKind))
                return false;

            if (!Connect(false))
                return false;

            dynamic powerPoint = Application!;
            var activeWindow = powerPoint.ActiveWindow;
            if (activeWindow == null)
                return false;

            _ = activeWindow.Selection.Type;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
