/*
 * Watches which window holds the foreground and whether the bound host process is still running,
 * then asks the UI thread to end the session when focus settles outside it. A WinEvent foreground
 * hook feeds HandleForegroundChanged, which classifies the window through IsAllowed and starts a
 * debounce timer. When that timer fires, ConfirmInactive checks the foreground again, starts a
 * fail-safe timer and posts the inactive callback. A separate poll timer checks the host process
 * and posts the exit callback once per binding. Callers run Start, then NotifySurfaceReady to arm
 * the monitor, and BeginSurfaceTransition disarms it. Hook, timer and caller threads share int
 * flags through Interlocked and Volatile.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Timer = System.Threading.Timer;

namespace SyvaRix.Session;

// 前台窗口与 PowerPoint 进程的生命周期监视：WinEvent 只负责观测，关闭与退出回调经 UI 同步上下文投递。
internal sealed class SessionLifetimeMonitor : IDisposable
{
    /// <summary>
    /// The foreground must stay outside the session for this long. An allowed foreground event in
    /// between cancels the timer, and each new foreign event restarts it.
    /// </summary>
    internal const int InactiveDebounceMilliseconds = 300;
    /// <summary>
    /// Delay after the inactive callback is posted before the process is ended. Dispose,
    /// BeginSurfaceTransition or SetCloseOnForeignForeground(false) cancel it if they run first.
    /// </summary>
    internal const int ShutdownFailSafeMilliseconds = 1850;
    /// <summary>
    /// Period of the host liveness poll. The poll only runs while a positive host process id is
    /// bound.
    /// </summary>
    internal const int PowerPointExitPollMilliseconds = 500;
    private const uint EventSystemForeground = 0x0003;
    private const uint WineventOutOfContext = 0;
    /// <summary>
    /// Descendant checks reuse one process snapshot for up to this long, so a burst of foreground
    /// events does not enumerate every process each time.
    /// </summary>
    private const int ProcessTreeCacheMilliseconds = 250;
    /// <summary>
    /// Win32 values for GA_ROOT, GA_ROOTOWNER and GW_OWNER, used to walk window ancestry.
    /// </summary>
    private const uint GetAncestorRoot = 2;
    private const uint GetAncestorRootOwner = 3;
    private const uint GetWindowOwner = 4;
    private const uint Th32csSnapProcess = 0x00000002;
    /// <summary>
    /// The parent-map cache is static and shared by all instances, so every read and refresh
    /// happens under this lock.
    /// </summary>
    private static readonly object ProcessTreeCacheSync = new();
    private static long _processTreeCachedAtMilliseconds;
    private static IReadOnlyDictionary<int, int> _cachedProcessParents = new Dictionary<int, int>();
    private static readonly nint InvalidHandleValue = -1;
    /// <summary>
    /// The current process is always treated as part of the session.
    /// </summary>
    private readonly int _shellProcessId = Environment.ProcessId;
    private readonly SynchronizationContext _uiContext;
    private readonly Action _inactive;
    private readonly Action<int> _powerPointExited;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable while the hook is
    /// installed.
    /// </summary>
    private readonly WinEventDelegate _callback;
    private readonly Func<WinEventDelegate, nint> _installHook;
    private readonly Func<nint, bool> _uninstallHook;
    private readonly Func<nint> _getForegroundWindow;
    private readonly Func<nint, int> _getWindowProcessId;
    private readonly Func<nint, IReadOnlyList<int>> _getRelatedWindowProcessIds;
    private readonly Func<int, int, bool> _isDescendantProcess;
    private readonly Func<int, bool> _isPowerPointProcessAlive;
    private readonly Func<nint, int, bool> _isPowerPointWorkspaceWindow;
    private readonly Timer _debounce;
    private readonly Timer _shutdownFailSafe;
    private readonly Timer _powerPointExitPoll;
    private nint _hook;
    private int _powerPointProcessId;
    /// <summary>
    /// Flags are ints holding 0 or 1 so they can be swapped atomically. _armed is set by
    /// NotifySurfaceReady, _workspaceActivated is set once an allowed foreground is seen, and
    /// _powerPointExitNotified limits the exit post to once per binding.
    /// </summary>
    private int _armed;
    private int _workspaceActivated;
    private int _powerPointExitNotified;
    private int _closeOnForeignForeground = 1;
    private int _disposed;

    /// <summary>
    /// Passes no exit callback, so the internal constructor's default applies and a host exit
    /// invokes the inactive callback instead.
    /// </summary>
    public SessionLifetimeMonitor(int powerPointProcessId, Action inactive)
        : this(powerPointProcessId, inactive, callback => SetWinEventHook(EventSystemForeground, EventSystemForeground, nint.Zero, callback, 0, 0, WineventOutOfContext), UnhookWinEvent, GetForegroundWindow, GetProcessId, GetRelatedWindowProcessIds, IsProcessDescendantOf, isPowerPointProcessAlive: IsProcessAlive, isPowerPointWorkspaceWindow: IsPowerPointWorkspaceWindow)
    {
    }

    public SessionLifetimeMonitor(int powerPointProcessId, Action inactive, Action powerPointExited)
        : this(powerPointProcessId, inactive, callback => SetWinEventHook(EventSystemForeground, EventSystemForeground, nint.Zero, callback, 0, 0, WineventOutOfContext), UnhookWinEvent, GetForegroundWindow, GetProcessId, GetRelatedWindowProcessIds, IsProcessDescendantOf, _ => powerPointExited(), isPowerPointProcessAlive: IsProcessAlive, isPowerPointWorkspaceWindow: IsPowerPointWorkspaceWindow)
    {
    }

    public SessionLifetimeMonitor(int powerPointProcessId, Action inactive, Action<int> powerPointExited)
        : this(powerPointProcessId, inactive, callback => SetWinEventHook(EventSystemForeground, EventSystemForeground, nint.Zero, callback, 0, 0, WineventOutOfContext), UnhookWinEvent, GetForegroundWindow, GetProcessId, GetRelatedWindowProcessIds, IsProcessDescendantOf, powerPointExited, isPowerPointProcessAlive: IsProcessAlive, isPowerPointWorkspaceWindow: IsPowerPointWorkspaceWindow)
    {
    }

    /// <summary>
    /// Same wiring as the other public constructors, but the caller supplies the liveness test and
    /// the workspace-window test for the host process.
    /// </summary>
    public SessionLifetimeMonitor(int hostProcessId, Action inactive, Action<int> hostExited, Func<int, bool> isHostProcessAlive, Func<nint, int, bool> isHostWorkspaceWindow)
        : this(
            hostProcessId,
            inactive,
            callback => SetWinEventHook(EventSystemForeground, EventSystemForeground, nint.Zero, callback, 0, 0, WineventOutOfContext),
            UnhookWinEvent,
            GetForegroundWindow,
            GetProcessId,
            GetRelatedWindowProcessIds,
            IsProcessDescendantOf,
            hostExited,
            isHostProcessAlive,
            isHostWorkspaceWindow)
    {
    }

    /// <summary>
    /// Core constructor; every dependency can be injected. The defaults are: related ids are only
    /// the window's own process, the descendant test always fails, and the workspace test accepts
    /// every window.
    /// </summary>
    internal SessionLifetimeMonitor(
        int powerPointProcessId,
        Action inactive,
        Func<WinEventDelegate, nint> installHook,
        Func<nint, bool> uninstallHook,
        Func<nint> getForegroundWindow,
        Func<nint, int> getWindowProcessId,
        Func<nint, IReadOnlyList<int>>? getRelatedWindowProcessIds = null,
        Func<int, int, bool>? isDescendantProcess = null,
        Action<int>? powerPointExited = null,
        Func<int, bool>? isPowerPointProcessAlive = null,
        Func<nint, int, bool>? isPowerPointWorkspaceWindow = null)
    {
        _powerPointProcessId = powerPointProcessId;
        _inactive = inactive;
        _powerPointExited = powerPointExited ?? (_ => inactive());
        _installHook = installHook;
        _uninstallHook = uninstallHook;
        _getForegroundWindow = getForegroundWindow;
        _getWindowProcessId = getWindowProcessId;
        _getRelatedWindowProcessIds = getRelatedWindowProcessIds ?? (hwnd => [getWindowProcessId(hwnd)]);
        _isDescendantProcess = isDescendantProcess ?? ((_, _) => false);
        _isPowerPointProcessAlive = isPowerPointProcessAlive ?? IsProcessAlive;
        _isPowerPointWorkspaceWindow = isPowerPointWorkspaceWindow ?? ((_, _) => true);
        // Callbacks are posted to the context captured on the constructing thread. If that thread
        // has none, a new WindowsForms context is created.
        _uiContext = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
        _callback = HandleForegroundChanged;
        // All three timers start stopped and run their work on thread-pool threads.
        _debounce = new Timer(_ => ConfirmInactive(), null, Timeout.Infinite, Timeout.Infinite);
        _shutdownFailSafe = new Timer(_ => ForceExitAfterBlockedShutdown(), null, Timeout.Infinite, Timeout.Infinite);
        _powerPointExitPoll = new Timer(_ => PollPowerPointExit(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        // Returns early only when a hook handle is held. If installation returned zero, a later
        // Start tries again.
        if (_hook != nint.Zero)
        {
            return;
        }
        _hook = _installHook(_callback);
        if (_hook != nint.Zero)
        {
            SessionDiagnostics.Write("foregroundHook=1");
        }
        // A binding of 0 means there is no host to watch, so polling is not started.
        if (Volatile.Read(ref _powerPointProcessId) > 0)
        {
            _powerPointExitPoll.Change(PowerPointExitPollMilliseconds, PowerPointExitPollMilliseconds);
        }
    }

    public void BeginSurfaceTransition()
    {
        // 只重置激活证据，不改 _hook、进程身份、退出轮询或退出通知标记。
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        Interlocked.Exchange(ref _armed, 0);
        Interlocked.Exchange(ref _workspaceActivated, 0);
        _debounce.Change(Timeout.Infinite, Timeout.Infinite);
        // 取消尚未触发的 fail-safe，别让旧的关闭请求在新表面转场中强退当前进程。
        _shutdownFailSafe.Change(Timeout.Infinite, Timeout.Infinite);
        SessionDiagnostics.Write("foreground phase=surface_transition armed=0 workspaceActivated=0");
    }

    public void NotifySurfaceReady()
    {
        // Exchange lets only the first call after construction or after BeginSurfaceTransition run
        // the arming logic.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _armed, 1) != 0)
        {
            return;
        }
        var foreground = _getForegroundWindow();
        // If the foreground already belongs to the session, the monitor is activated immediately.
        // Otherwise activation waits for a later allowed foreground event.
        if (IsAllowed(foreground, out var processId, out var relatedProcessIds))
        {
            Interlocked.Exchange(ref _workspaceActivated, 1);
            SessionDiagnostics.Write($"foreground armed=1 workspaceActivated=1 hwnd=0x{foreground.ToInt64():X} pid={processId}");
        }
        else
        {
            WriteForegroundDiagnostic("armed_awaiting_workspace", foreground, processId, relatedProcessIds);
        }
    }

    public void UpdatePowerPointProcess(int processId)
    {
        // Negative ids are ignored. Zero clears the binding and stops polling.
        if (processId < 0)
        {
            return;
        }
        var previous = Interlocked.Exchange(ref _powerPointProcessId, processId);
        // Resetting the flag lets an exit be reported again for the new binding, and this happens
        // even when the id is unchanged.
        Interlocked.Exchange(ref _powerPointExitNotified, 0);
        if (previous != processId)
        {
            SessionDiagnostics.Write($"powerPointBinding={previous}->{processId}");
        }
        if (Volatile.Read(ref _disposed) == 0)
        {
            // Restarts polling, which PollPowerPointExit stops after it reports an exit.
            _powerPointExitPoll.Change(processId > 0 ? PowerPointExitPollMilliseconds : Timeout.Infinite, processId > 0 ? PowerPointExitPollMilliseconds : Timeout.Infinite);
        }
    }

    public void SetCloseOnForeignForeground(bool close)
    {
        Interlocked.Exchange(ref _closeOnForeignForeground, close ? 1 : 0);
        if (!close)
        {
            // 放行期间只暂停这条策略，不释放或退订 WinEvent hook；挂起的确认与 fail-safe 一并取消。
            _debounce.Change(Timeout.Infinite, Timeout.Infinite);
            _shutdownFailSafe.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    private void HandleForegroundChanged(nint hook, uint eventType, nint hwnd, int objectId, int childId, uint threadId, uint time)
    {
        // 这里只更新原子状态与 Timer，不直接退出。
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _armed) == 0)
        {
            return;
        }
        if (IsAllowed(hwnd, out var processId, out var relatedProcessIds))
        {
            // An allowed foreground marks the session active and cancels any pending confirmation.
            Interlocked.Exchange(ref _workspaceActivated, 1);
            _debounce.Change(Timeout.Infinite, Timeout.Infinite);
            return;
        }
        if (Volatile.Read(ref _closeOnForeignForeground) == 0)
        {
            _debounce.Change(Timeout.Infinite, Timeout.Infinite);
            return;
        }
        // At this point the window is known to be foreign and closing is enabled, so only
        // workspace activation decides. A foreign foreground before any allowed one is only
        // logged.
        var shouldClose = ShouldScheduleInactive(
            Volatile.Read(ref _workspaceActivated) != 0,
            foregroundAllowed: false,
            Volatile.Read(ref _closeOnForeignForeground) != 0);
        if (!shouldClose)
        {
            WriteForegroundDiagnostic("awaiting_workspace", hwnd, processId, relatedProcessIds);
            return;
        }

        WriteForegroundDiagnostic("inactive_debounce", hwnd, processId, relatedProcessIds);
        _debounce.Change(InactiveDebounceMilliseconds, Timeout.Infinite);
    }

    private void ConfirmInactive()
    {
        // 防抖到期后重新判定当前前台，仍不属于本会话时才请求关闭。
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _workspaceActivated) == 0 || Volatile.Read(ref _closeOnForeignForeground) == 0)
        {
            return;
        }
        var foreground = _getForegroundWindow();
        if (IsAllowed(foreground, out var processId, out var relatedProcessIds))
        {
            return;
        }
        WriteForegroundDiagnostic("inactive_confirmed",foreground,foreground == nint.Zero ? 0 : _getWindowProcessId(foreground),foreground == nint.Zero ? [] : _getRelatedWindowProcessIds(foreground));
        // The fail-safe is started before the post, so it runs whether or not the posted callback
        // ever completes.
        _shutdownFailSafe.Change(ShutdownFailSafeMilliseconds, Timeout.Infinite);
        _uiContext.Post(_ => _inactive(), null);
    }

    private void PollPowerPointExit()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        var powerPointProcessId = Volatile.Read(ref _powerPointProcessId);
        // Example: with a binding of 0 no exit is reported. With a binding of 4000 and the
        // liveness test returning false, the code goes on to notify.
        if (!ShouldNotifyPowerPointExit(powerPointProcessId, _isPowerPointProcessAlive(powerPointProcessId)))
        {
            return;
        }
        // Guards against overlapping timer ticks posting the exit twice.
        if (Interlocked.Exchange(ref _powerPointExitNotified, 1) != 0)
        {
            return;
        }
        _powerPointExitPoll.Change(Timeout.Infinite, Timeout.Infinite);
        SessionDiagnostics.Write($"powerPointExited=1 pid={powerPointProcessId}");
        // The callback receives the id captured here, even if the binding changes before the post
        // runs.
        _uiContext.Post(_ => _powerPointExited(powerPointProcessId), null);
    }

    private void ForceExitAfterBlockedShutdown()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        SessionDiagnostics.Write("forcedExit=1 reason=shutdown_timeout");
        // Ends the whole process with exit code 0. It is reached only if the timer was not
        // cancelled or disposed first.
        Environment.Exit(0);
    }

    private bool IsAllowed(nint hwnd, out int processId, out IReadOnlyList<int> relatedProcessIds)
    {
        processId = hwnd == nint.Zero ? 0 : _getWindowProcessId(hwnd);
        relatedProcessIds = hwnd == nint.Zero ? [] : _getRelatedWindowProcessIds(hwnd);
        var powerPointProcessId = Volatile.Read(ref _powerPointProcessId);
        // The bound host id goes only to the workspace test. IsAllowedForeground then gets the
        // foreground's own id when that test passes, or 0, so the workspace test alone decides
        // whether a host window counts.
        var powerPointWindowProcessId = _isPowerPointWorkspaceWindow(hwnd, powerPointProcessId)
            ? processId
            : 0;
        return IsAllowedForeground(_shellProcessId, powerPointWindowProcessId, processId, relatedProcessIds, _isDescendantProcess);
    }

    internal static bool IsAllowedProcess(int shellProcessId, int powerPointProcessId, int foregroundProcessId)
    {
        // A host id of 0 never matches, so an unbound session allows only the shell process.
        return foregroundProcessId == shellProcessId ||
            (powerPointProcessId > 0 && foregroundProcessId == powerPointProcessId);
    }

    internal static bool IsAllowedForeground(int shellProcessId, int powerPointProcessId, int foregroundProcessId, IEnumerable<int> relatedWindowProcessIds, Func<int, int, bool> isDescendantProcess)
    {
        // Checks run in this order: a direct match, then the foreground process as a descendant of
        // the shell, then each related window process by the same two tests. Example: shell 100,
        // foreground pid 300 whose owner window is in pid 100, gives true on the related-id pass.
        if (IsAllowedProcess(shellProcessId, powerPointProcessId, foregroundProcessId))
        {
            return true;
        }
        if (foregroundProcessId > 0 && isDescendantProcess(foregroundProcessId, shellProcessId))
        {
            return true;
        }
        foreach (var processId in relatedWindowProcessIds)
        {
            if (IsAllowedProcess(shellProcessId, powerPointProcessId, processId) ||
                (processId > 0 && isDescendantProcess(processId, shellProcessId)))
            {
                return true;
            }
        }
        return false;
    }

    internal static bool ShouldScheduleInactive(bool workspaceActivated, bool foregroundAllowed, bool closeOnForeignForeground)
    {
        // 只有完整观察链激活后外部前台才可调度关闭；观察链稳定前必须保留当前会话。
        return closeOnForeignForeground && workspaceActivated && !foregroundAllowed;
    }

    internal static bool ShouldNotifyPowerPointExit(int powerPointProcessId, bool processAlive)
    {
        // Example: (0, false) gives false because nothing is bound. (4000, false) gives true, and
        // (4000, true) gives false.
        return powerPointProcessId > 0 && !processAlive;
    }

    internal bool IsArmedForTests => Volatile.Read(ref _armed) != 0;

    internal bool IsWorkspaceActivatedForTests => Volatile.Read(ref _workspaceActivated) != 0;

    /// <summary>
    /// 收集前台窗口及其根窗口、父窗口与 owner 链所属的进程。
    /// 这些句柄只被读取，不激活、关闭或修改其他进程的窗口。
    /// </summary>
    private static IReadOnlyList<int> GetRelatedWindowProcessIds(nint hwnd)
    {
        var processIds = new HashSet<int>();
        // The HashSet removes duplicates, and AddWindowProcess skips null handles and zero ids.
        AddWindowProcess(hwnd, processIds);
        AddWindowProcess(GetAncestor(hwnd, GetAncestorRoot), processIds);
        AddWindowProcess(GetAncestor(hwnd, GetAncestorRootOwner), processIds);
        var current = hwnd;
        // Follows up to eight owner links. Each step adds the current window's parent and owner,
        // then moves to the owner. The walk stops when a window has no owner.
        for (var depth = 0; depth < 8 && current != nint.Zero; depth++)
        {
            AddWindowProcess(GetParent(current), processIds);
            var owner = GetWindow(current, GetWindowOwner);
            AddWindowProcess(owner, processIds);
            current = owner;
        }
        return [.. processIds];
    }

    private static bool IsPowerPointWorkspaceWindow(nint hwnd, int powerPointProcessId)
    {
        if (hwnd == nint.Zero || powerPointProcessId <= 0)
        {
            return false;
        }

        // If the root cannot be resolved, the window itself is used as the root.
        var rootHwnd = GetAncestor(hwnd, GetAncestorRoot);
        if (rootHwnd == nint.Zero)
        {
            rootHwnd = hwnd;
        }

        // 只有根窗口属于已绑定的 PowerPoint 进程时才算 PowerPoint 工作区。
        return IsBoundPowerPointWindowProcess(GetProcessId(rootHwnd), powerPointProcessId);
    }

    internal static bool IsBoundPowerPointWindowProcess(int rootWindowProcessId, int powerPointProcessId)
    {
        return powerPointProcessId > 0 && rootWindowProcessId == powerPointProcessId;
    }

    private static void AddWindowProcess(nint hwnd, ISet<int> processIds)
    {
        if (hwnd == nint.Zero)
        {
            return;
        }
        var processId = GetProcessId(hwnd);
        if (processId > 0)
        {
            processIds.Add(processId);
        }
    }

    private static bool IsProcessDescendantOf(int processId, int ancestorProcessId)
    {
        // A process is never its own descendant, and non-positive ids never match.
        if (processId <= 0 || ancestorProcessId <= 0 || processId == ancestorProcessId)
        {
            return false;
        }
        lock (ProcessTreeCacheSync)
        {
            var now = Environment.TickCount64;
            // The snapshot is refreshed only after 250 ms have passed, so a result can reflect a
            // process tree up to that old.
            if (now - _processTreeCachedAtMilliseconds >= ProcessTreeCacheMilliseconds)
            {
                _cachedProcessParents = CaptureProcessParents();
                _processTreeCachedAtMilliseconds = now;
            }
            var current = processId;
            // Walks at most 64 parent links. The walk stops on an unknown id, a non-positive
            // parent or a self-parent. Example: 300→250→100 with ancestor 100 returns true on the
            // second hop.
            for (var depth = 0; depth < 64 && _cachedProcessParents.TryGetValue(current, out var parentProcessId); depth++)
            {
                if (parentProcessId <= 0)
                {
                    break;
                }
                if (parentProcessId == ancestorProcessId)
                {
                    return true;
                }
                if (parentProcessId == current)
                {
                    break;
                }
                current = parentProcessId;
            }
        }
        return false;
    }

    private static IReadOnlyDictionary<int, int> CaptureProcessParents()
    {
        var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snapshot == InvalidHandleValue)
        {
            // An empty map makes every descendant check return false until the next refresh.
            return new Dictionary<int, int>();
        }
        try
        {
            var parents = new Dictionary<int, int>();
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (Process32First(snapshot, ref entry))
            {
                do
                {
                    parents[(int)entry.ProcessId] = (int)entry.ParentProcessId;
                    // Size is set again before each Process32Next call so it keeps holding the
                    // struct size.
                    entry.Size = (uint)Marshal.SizeOf<ProcessEntry32>();
                }
                while (Process32Next(snapshot, ref entry));
            }
            return parents;
        }
        catch
        {
            return new Dictionary<int, int>();
        }
        finally
        {
            // Runs on both the success path and the exception path, so the snapshot handle is
            // closed either way.
            CloseHandle(snapshot);
        }
    }

    private static bool IsProcessAlive(int processId)
    {
        // Non-positive ids count as alive, which keeps an unbound session from reporting an exit.
        if (processId <= 0)
        {
            return true;
        }
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id, so this is the
            // only case reported as exited.
            return false;
        }
        catch
        {
            // Any other failure counts as alive, so an error while querying never triggers the
            // exit callback.
            return true;
        }
    }

    private static void WriteForegroundDiagnostic(string reason, nint hwnd, int processId, IEnumerable<int> relatedProcessIds)
    {
        // Drops non-positive and repeated ids so the log line stays short.
        var related = string.Join(',', relatedProcessIds.Where(id => id > 0).Distinct());
        SessionDiagnostics.Write($"foreground reason={reason} hwnd=0x{hwnd.ToInt64():X} pid={processId} relatedPids={related}");
    }

    public void Dispose()
    {
        // Exchange makes disposal run once. Timer callbacks already queued see _disposed and
        // return.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _powerPointExitPoll.Dispose();
        _shutdownFailSafe.Dispose();
        _debounce.Dispose();
        if (_hook != nint.Zero)
        {
            // The hook is removed only after the timers are disposed, so no new work can be
            // scheduled from them afterward.
            _uninstallHook(_hook);
            _hook = nint.Zero;
            SessionDiagnostics.Write("foregroundHook=0");
        }
        // Keeps the delegate reachable until after the hook is removed.
        GC.KeepAlive(_callback);
    }

    private static int GetProcessId(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var processId);
        return processId;
    }

    /// <summary>
    /// Signature matches the Win32 WINEVENTPROC callback.
    /// </summary>
    internal delegate void WinEventDelegate(nint hook, uint eventType, nint hwnd, int objectId, int childId, uint threadId, uint time);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventDelegate callback, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetParent(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32First(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Sequential layout matching PROCESSENTRY32W. The file name holds MAX_PATH (260) UTF-16
    /// characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExecutableFile;
    }
}
