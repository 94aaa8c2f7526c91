/*
 * Runs a resident session bound to one presentation host process as a WinForms ApplicationContext,
 * moving between tray, radial, feature and settings surfaces. Activations come from the
 * constructor, the activation pipe, the tray menu and radial actions, and all of them pass through
 * Activate. Activate first rebinds to a new host process if the request names one, then validates,
 * coalesces or reactivates, and only then disposes the old surface and shows the new one. A
 * lifetime monitor reports host exit or an inactive workspace, and a thread-pool timer separately
 * probes and refreshes the add-in's shortcut listener. Every shutdown path ends in ExitThreadCore,
 * which releases timers, surfaces, cached hosts and the tray in a fixed order.
 */
using System.Diagnostics;
using AlvoMex.Presentation;
using AlvoMex.Shortcuts;
using SyvaRix.FeatureHosting;
using SyvaRix.Models;
using SyvaRix.Services;
using SyvaRix.Utilities;

namespace SyvaRix.Session;

/// <summary>
/// State machine for one session process. Its fields are read and written mostly on the UI thread;
/// the shortcut health probe and the restart fail-safe run on thread-pool timers, so the values
/// they share use Volatile or Interlocked access.
/// </summary>
internal sealed class SessionApplicationContext : ApplicationContext
{
    /// <summary>
    /// Once a startup probe sees its first ready surface, it keeps the session alive this long
    /// before exiting with code 0.
    /// </summary>
    internal const int StartupProbeHoldMilliseconds = 10000;
    /// <summary>
    /// A startup probe that sees no ready surface within this time exits with code 30.
    /// </summary>
    internal const int StartupProbeTimeoutMilliseconds = 20000;
    /// <summary>
    /// A restart or tray exit that has not finished releasing within 4000 ms is ended by a forced
    /// Environment.Exit(0).
    /// </summary>
    internal const int RestartShutdownFailSafeMilliseconds = 4000;
    /// <summary>
    /// Period of the thread-pool shortcut health probe. With the current policy version, a full
    /// status read happens every 4th tick, so about every 3000 ms.
    /// </summary>
    internal const int ShortcutStateHealthPeriodMilliseconds = 750;
    /// <summary>
    /// On a host reporting an older reliability policy, a full status probe runs only on every 12th
    /// tick, so about every 9000 ms at the 750 ms period.
    /// </summary>
    internal const int LegacyShortcutDetailedProbeInterval = 12;
    /// <summary>
    /// Time a cached radial form survives after the host process detached with no replacement,
    /// before its window and web view are released.
    /// </summary>
    internal const int RadialReleaseDelayMilliseconds = 30000;

    /// <summary>
    /// Receives activation requests over a pipe. Full requests go to Activate with source "pipe",
    /// and realtime input-state commands go to TryHandleRealtimeCommand.
    /// </summary>
    private readonly ShellActivationServer _activationServer;
    /// <summary>
    /// Watches the bound host process and its workspace windows, and calls back on inactive
    /// workspace or host exit.
    /// </summary>
    private readonly SessionLifetimeMonitor _lifetimeMonitor;
    /// <summary>
    /// True when the session runs as a startup self-check. It then has no tray, no shortcut health
    /// monitor and no radial prewarm, and any return to tray becomes a shutdown.
    /// </summary>
    private readonly bool _startupProbe;
    private readonly SessionTrayIcon? _trayIcon;
    /// <summary>
    /// Created only together with the tray icon, because it reports through it.
    /// </summary>
    private readonly SessionVersionUpdateMonitor? _versionUpdateMonitor;

    private readonly SessionStateMachine _session = new();
    // The session's hosts (settings, feature panels, timeline) share one settings: a sign-in or a switch made in
    // one is seen by the others, and a save by one keeps what another changed.
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Disposed by DisposeActiveSurface if set, but no path in this class assigns it.
    /// </summary>
    private Form? _activeForm;
    /// <summary>
    /// The radial form currently shown. It is null while the cached form in _radialForm is only
    /// prewarmed or hidden.
    /// </summary>
    private SessionCloudieRadialForm? _activeRadialForm;
    /// <summary>
    /// Cached radial form that is reused across activations. It is released only on shutdown or
    /// after a host detach with no replacement.
    /// </summary>
    private SessionCloudieRadialForm? _radialForm;
    /// <summary>
    /// The host whose surface is shown now. It points at one of the three cached hosts below, and
    /// stale-host checks in the surface events compare against it.
    /// </summary>
    private SessionFeatureHost? _featureHost;
    private SessionFeatureHost? _settingsHost;
    private SessionFeatureHost? _runtimeHost;
    private SessionFeatureHost? _timelineHost;
    /// <summary>
    /// Bridge to the add-in of the bound host. It is replaced on every rebind, so callers must read
    /// the field each time rather than keep a copy.
    /// </summary>
    private TorbetraAddInBridgeClient _addInBridge;
    /// <summary>
    /// Current binding and last accepted request. Activate merges the bound host kind and process
    /// ID into every request it stores here.
    /// </summary>
    private SessionLaunchRequest _request;
    private SessionShortcutInterceptor? _shortcutInterceptor;
    private System.Windows.Forms.Timer? _startupProbeHoldTimer;
    private System.Windows.Forms.Timer? _startupProbeTimeoutTimer;
    private System.Windows.Forms.Timer? _radialReleaseTimer;
    private Stopwatch? _shutdownStopwatch;
    /// <summary>
    /// Stopwatch timestamp and anchor of the last radial activation that was accepted. They feed
    /// the duplicate-coalescing policy and are updated only when an activation passes that policy.
    /// </summary>
    private long _lastAcceptedRadialActivationTimestamp;
    private Point _lastAcceptedRadialAnchor;
    private System.Threading.Timer? _restartShutdownFailSafe;
    private System.Threading.Timer? _shortcutStateHealthTimer;
    /// <summary>
    /// Written by Shutdown and logged by ExitThreadCore. The default remains when ExitThreadCore
    /// runs without Shutdown.
    /// </summary>
    private string _shutdownReason = "application_exit";
    /// <summary>
    /// 0 while running, 1 once shutdown began. It is an int so Interlocked.Exchange can make
    /// Shutdown run only once across threads.
    /// </summary>
    private int _shuttingDown;
    /// <summary>
    /// Reentry guard for the thread-pool probe. A tick that finds it set returns at once instead of
    /// overlapping a slow probe.
    /// </summary>
    private int _shortcutStateHealthProbeRunning;
    /// <summary>
    /// 1 if the previous probe saw the bound host's workspace in the foreground. The switch from 0
    /// to 1 marks a fresh activation.
    /// </summary>
    private int _lastShortcutProbePowerPointForeground;
    /// <summary>
    /// Last host process ID reported by the add-in status. 0 means unknown, so the next status
    /// cannot count as a process switch.
    /// </summary>
    private int _lastShortcutRuntimeProcessId;
    /// <summary>
    /// Last reliability policy version reported by the add-in. 0 means not yet known, which forces
    /// a full status read on every foreground tick.
    /// </summary>
    private int _lastShortcutReliabilityPolicyVersion;
    /// <summary>
    /// Counts probes that reached the foreground checks. Its remainder modulo 4 or 12 decides which
    /// ticks read full status.
    /// </summary>
    private int _shortcutHealthProbeSequence;
    private int _legacyShortcutKeepAliveCount;
    /// <summary>
    /// Environment.TickCount64 value at the last recovery attempt. 0 means none yet.
    /// </summary>
    private long _lastShortcutStateRecoveryTick;
    /// <summary>
    /// True while Activate or ReturnToTray replaces surfaces. Close events raised by the surface
    /// being disposed then do not start another return to tray.
    /// </summary>
    private bool _transitioning;

    /// <summary>
    /// The pipe server and lifetime monitor are started before the first Activate, so requests and
    /// host exit are already observed while the first surface builds.
    /// </summary>
    public SessionApplicationContext(SessionLaunchRequest request, bool startupProbe = false)
    {
        _startupProbe = startupProbe;
        _request = request;
        // Host kind and process ID come straight from the launch request. RebindHostIfNeeded later
        // replaces this bridge whenever the binding changes.
        _addInBridge = new TorbetraAddInBridgeClient(
            request.HostKind,
            request.HostProcessId);
        _activationServer = new ShellActivationServer(
            arguments => Activate(arguments, "pipe"),
            TryHandleRealtimeCommand);
        // The monitor receives delegates rather than values, so its liveness and window checks
        // always read the current _request, including after a rebind.
        _lifetimeMonitor = new SessionLifetimeMonitor(
            request.HostProcessId,
            ShutdownForInactiveWorkspace,
            HandlePowerPointExit,
            processId => Win32.IsPresentationProcessAlive(
                processId,
                _request.HostKind),
            (window, processId) => IsBoundHostWorkspaceWindow(
                window,
                processId,
                _request));
        _shortcutInterceptor = new SessionShortcutInterceptor();
        _activationServer.Start();
        _lifetimeMonitor.Start();
        SessionDiagnostics.Write(
            $"radialReliabilityPolicy={1} " +
            $"webViewRecoveryPolicy={1} " +
            $"radialWarmupPolicy={3}");
        // The tray, its handlers, the update monitor and the shortcut health timer exist only
        // outside the startup probe. ReturnToTray tests _trayIcon to pick shutdown instead.
        if (!startupProbe)
        {
            _trayIcon = new SessionTrayIcon(_settings);
            _trayIcon.OpenSettingsRequested += HandleTrayOpenSettings;
            _trayIcon.OpenRadialRequested += HandleTrayOpenRadial;
            _trayIcon.RestartRequested += HandleTrayRestart;
            _trayIcon.ExitRequested += HandleTrayExit;
            _trayIcon.CheckForUpdatesRequested += HandleTrayCheckForUpdates;
            _trayIcon.AltTakeoverChanged += HandleTrayAltTakeoverChanged;
            _versionUpdateMonitor = new SessionVersionUpdateMonitor(_trayIcon);
            StartShortcutStateHealthMonitor();
        }

        // The probe timeout is armed before the first activation, so it also covers a first
        // surface that never reports ready.
        StartStartupProbeTimeout();
        Activate(request, "startup");
        // A notification is shown only when the launch surface is "tray". A launch whose command
        // line marks a finished restart gets the restarted notice instead of the ready notice.
        if (request.Surface.Equals("tray", StringComparison.OrdinalIgnoreCase))
        {
            if (SessionRestartCoordinator.IsRestartCompletionLaunch(Environment.GetCommandLineArgs()))
            {
                _trayIcon?.ShowRestartedNotification();
            }
            else
            {
                _trayIcon?.ShowReadyNotification();
            }
        }
    }

    public ShellSessionState State => _session.State;

    /// <summary>
    /// Pushes the host process ID to the lifetime monitor, and the process ID, owner window and UI
    /// process ID to the shortcut interceptor. It is called after every change to the stored
    /// binding.
    /// </summary>
    private void UpdateRuntimeBinding(SessionLaunchRequest request)
    {
        _lifetimeMonitor.UpdatePowerPointProcess(request.HostProcessId);
        _shortcutInterceptor?.UpdateHostBinding(
            request.HostProcessId,
            new IntPtr(request.OwnerWindow),
            request.UiProcessId);
    }

    /// <summary>
    /// Switches the whole session to another host when the request names a different kind or
    /// process. A default kind counts as PowerPoint and a non-positive process ID keeps the current
    /// one. For example, with the bound host at 4120, a request with process ID 0 changes nothing,
    /// while 5300 tears down and rebinds.
    /// </summary>
    private void RebindHostIfNeeded(SessionLaunchRequest request)
    {
        var requestedKind = request.HostKind == default
            ? PresentationHostKind.PowerPoint
            : request.HostKind;
        var requestedProcessId = request.HostProcessId > 0
            ? request.HostProcessId
            : _request.HostProcessId;
        if (_request.HostKind == requestedKind
            && _request.HostProcessId == requestedProcessId)
        {
            return;
        }

        var previousKind = _request.HostKind;
        var previousProcessId = _request.HostProcessId;
        try
        {
            // The cursor hint is cleared through the old bridge before that bridge is replaced.
            // Afterwards, nothing else would reach the old add-in.
            _addInBridge.SetCursorRadialActive(false, 80);
        }
        catch
        {
            // 解绑前旧宿主可能正在退出；释放本地运行时是第一优先级。
        }

        // Surfaces and cached hosts were created for the old process, so all of them go before the
        // new bridge exists.
        DisposeActiveSurface();
        DisposeCachedFeatureHosts();
        _addInBridge = new TorbetraAddInBridgeClient(
            requestedKind,
            requestedProcessId);
        // Resetting the probe caches makes the next foreground probe count as a fresh activation.
        // The first status after it cannot be read as a process switch, and full status is read
        // until the new host reports its policy version.
        _lastShortcutProbePowerPointForeground = 0;
        _lastShortcutRuntimeProcessId = 0;
        _lastShortcutReliabilityPolicyVersion = 0;
        _legacyShortcutKeepAliveCount = 0;
        // Only host kind, process ID, owner window and UI process ID are taken from the request.
        // Surface, feature and anchor keep their previous values until Activate stores the full
        // request.
        _request = _request with
        {
            HostKind = requestedKind,
            PowerPointProcessId = requestedProcessId,
            OwnerWindow = request.OwnerWindow,
            UiProcessId = request.UiProcessId
        };
        _lifetimeMonitor.UpdatePowerPointProcess(requestedProcessId);
        SessionDiagnostics.Write(
            $"hostBinding={PresentationHosts.ToProtocolValue(previousKind)}/{previousProcessId}" +
            $"->{PresentationHosts.ToProtocolValue(requestedKind)}/{requestedProcessId}");
    }

    /// <summary>
    /// Releases the settings, runtime and timeline hosts. Distinct keeps a host from being disposed
    /// twice if two fields ever hold the same instance.
    /// </summary>
    private void DisposeCachedFeatureHosts()
    {
        var hosts = new[] { _settingsHost, _runtimeHost, _timelineHost }
            .Where(host => host is not null)
            .Distinct()
            .ToArray();
        // All fields, _featureHost included, are cleared before any Dispose runs. Handlers are
        // also detached, so nothing raised during disposal reaches the state machine.
        _featureHost = null;
        _settingsHost = null;
        _runtimeHost = null;
        _timelineHost = null;
        foreach (var host in hosts)
        {
            host!.SurfaceClosed -= HandleSessionSurfaceClosed;
            host.SurfaceReady -= HandleSessionSurfaceReady;
            try
            {
                host.Dispose();
            }
            catch
            {
                // 重新绑定前宿主可能已经退出，旧运行时仍必须完整释放。
            }
        }
    }

    /// <summary>
    /// Given to the lifetime monitor as its workspace test. A window counts only when the host
    /// process is alive and the window's root is a frame of the bound host kind owned by that same
    /// process.
    /// </summary>
    private static bool IsBoundHostWorkspaceWindow(
        IntPtr window,
        int hostProcessId,
        SessionLaunchRequest request)
    {
        if (window == IntPtr.Zero || hostProcessId <= 0)
        {
            return false;
        }

        if (!Win32.IsPresentationProcessAlive(hostProcessId, request.HostKind))
        {
            return false;
        }

        var root = Win32.GetRootWindow(window);
        return Win32.IsPresentationFrameWindow(root, request.HostKind)
            && Win32.GetWindowProcessIdValue(root) == hostProcessId;
    }

    /// <summary>
    /// Single entry for surface changes. Commands are handled and end here, invalid radial requests
    /// are rejected, repeated or same-surface requests reactivate, and everything else disposes the
    /// current surface and builds the target.
    /// </summary>
    private void Activate(SessionLaunchRequest request, string source = "internal")
    {
        // After shutdown has begun, every activation from any source is dropped.
        if (Volatile.Read(ref _shuttingDown) != 0)
        {
            return;
        }

        // Rebinding runs first, so every later check and the stored binding refer to the requested
        // host.
        RebindHostIfNeeded(request);
        // Any activation with a host process cancels a pending radial release, and it may prewarm
        // the radial form before the surface is chosen.
        HandleRadialWarmupForActivation(request, source);
        SessionDiagnostics.Write(
            $"activation source={source} host={PresentationHosts.ToProtocolValue(request.HostKind)} " +
            $"requested={request.Surface}/{request.FeatureId} current={_session.State}");
        // Commands change only the binding and the shortcut input state. They never touch the
        // shown surface.
        if (request.Surface.Equals("command", StringComparison.OrdinalIgnoreCase))
        {
            HandleSessionCommand(request, source);
            return;
        }

        var target = ResolveState(request.Surface);
        // A radial request must come from the bound host's frame while that frame is in the
        // foreground. If it is rejected while a radial is open, the open radial is closed as well.
        if (target == ShellSessionState.Radial
            && !TryValidateRadialActivation(request, out var rejectionReason))
        {
            SessionDiagnostics.Write(
                $"radial activation=rejected reason={rejectionReason} " +
                $"pptPid={request.PowerPointProcessId} " +
                $"owner=0x{request.OwnerWindow:X} " +
                $"anchor={request.Anchor.X},{request.Anchor.Y}");
            if (_session.State == ShellSessionState.Radial)
            {
                ReturnToTray("radial_activation_rejected");
            }
            return;
        }

        var previousRequest = _request;
        // The caller's host kind and process ID are overwritten with the bound ones, so after
        // rebinding the stored request always matches the bridge and the hosts.
        request = request with
        {
            HostKind = _request.HostKind,
            PowerPointProcessId = _request.PowerPointProcessId
        };
        _request = request;
        UpdateRuntimeBinding(request);
        CancellationToken surfaceLifetime;
        if (target == ShellSessionState.Radial)
        {
            var now = Stopwatch.GetTimestamp();
            // Radial activations close in time and position to the last accepted one are dropped.
            // Only accepted activations advance the timestamp and anchor compared against.
            if (RadialInvocationReliabilityPolicy.ShouldCoalesceDuplicate(
                    _lastAcceptedRadialActivationTimestamp,
                    _lastAcceptedRadialAnchor,
                    now,
                    request.Anchor))
            {
                SessionDiagnostics.Write(
                    $"radial activation=coalesced reason=duplicate " +
                    $"anchor={request.Anchor.X},{request.Anchor.Y} " +
                    $"policy={1}");
                return;
            }

            _lastAcceptedRadialActivationTimestamp = now;
            _lastAcceptedRadialAnchor = request.Anchor;
        }
        // A second accepted radial activation while the radial is open toggles it closed. While
        // the form is still initializing, it is moved to the new anchor and stays open.
        if (target == ShellSessionState.Radial
            && _session.State == ShellSessionState.Radial
            && _activeRadialForm is not null)
        {
            if (!_activeRadialForm.IsSurfaceReady)
            {
                _activeRadialForm.ShowAt(request.Anchor, new IntPtr(request.OwnerWindow));
                SessionDiagnostics.Write(
                    $"radial activation=coalesced reason=initializing " +
                    $"anchor={request.Anchor.X},{request.Anchor.Y}");
                return;
            }

            ReturnToTray("radial_toggle");
            return;
        }

        // A repeated settings request brings the existing settings window forward. If the host was
        // already disposed, the field is cleared and a full rebuild follows.
        if (target == ShellSessionState.Settings
            && _session.State == ShellSessionState.Settings
            && _featureHost is not null)
        {
            try
            {
                _featureHost.ReactivateSettings(new IntPtr(request.OwnerWindow));
                SessionDiagnostics.Write("state=Settings activation=reactivated");
                return;
            }
            catch (ObjectDisposedException)
            {
                _featureHost = null;
            }
        }

        // A repeated request for the same feature is reactivated in place. When ReactivateFeature
        // returns false or the host was disposed, the full path below rebuilds it.
        if (target == ShellSessionState.Feature
            && _session.State == ShellSessionState.Feature
            && _featureHost is not null
            && IsSameFeatureRequest(previousRequest, request))
        {
            try
            {
                if (_featureHost.ReactivateFeature(
                    request.FeatureId,
                    new IntPtr(request.OwnerWindow)))
                {
                    SessionDiagnostics.Write(
                        $"state=Feature activation=reactivated feature={request.FeatureId}");
                    return;
                }
            }
            catch (ObjectDisposedException)
            {
                _featureHost = null;
            }
        }

        // Only a radial surface closes when another application takes the foreground, and the
        // monitor is told before the transition starts.
        _lifetimeMonitor.SetCloseOnForeignForeground(ShouldCloseOnForeignForeground(target));
        _lifetimeMonitor.BeginSurfaceTransition();
        _transitioning = true;
        // Going to tray needs no new surface. The state becomes Tray and the current surface is
        // disposed, while the cached radial form and hosts stay for reuse.
        if (target == ShellSessionState.Tray)
        {
            try
            {
                _session.BeginTray();
                DisposeActiveSurface();
                SessionDiagnostics.Write(
                    $"state=Tray pptPid={request.PowerPointProcessId} hooks=1 webviews=0");
            }
            finally
            {
                _transitioning = false;
            }
            return;
        }

        // The state machine enters the target state before the old surface is disposed. Close
        // events from that disposal then see _transitioning and a state other than the old one.
        surfaceLifetime = _session.BeginSurface(target);
        DisposeActiveSurface();
        try
        {
            // The switch matches the exact lowercase surface name. Anything else, including
            // "settings", opens settings, which matches ResolveState's default.
            switch (request.Surface)
            {
                case "radial":
                    ShowRadial(request, surfaceLifetime);
                    return;
                case "feature":
                    ShowFeature(request.FeatureId, request, surfaceLifetime);
                    return;
                case "material":
                    ShowFeature("material", request, surfaceLifetime);
                    return;
                default:
                    ShowSettings(request, surfaceLifetime);
                    return;
            }
        }
        finally
        {
            _transitioning = false;
        }
    }

    /// <summary>
    /// Shows the cached or a new radial form at the anchor, with the bound host's owner window as
    /// its owner, and sets the add-in's cursor hint.
    /// </summary>
    private void ShowRadial(SessionLaunchRequest request, CancellationToken surfaceLifetime)
    {
        var form = EnsureRadialForm(request.Anchor);
        _activeRadialForm = form;
        SetCursorRadialActive(true);
        SessionDiagnostics.Write(
            $"state=Radial pptPid={request.PowerPointProcessId} anchor={request.Anchor.X},{request.Anchor.Y} " +
            "hooks=1 webviews=1 visual=cloudie-wheel-20260717");
        form.ShowAt(
            request.Anchor,
            new IntPtr(request.OwnerWindow));
        // A form that was already ready before this show is reported as ready right away, so the
        // lifetime monitor and the startup probe still advance.
        if (form.IsSurfaceReady)
        {
            HandleSessionSurfaceReady(form, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Builds the radial form ahead of use so the first real activation is faster. Any failure is
    /// only logged by exception type and leaves the session running.
    /// </summary>
    private void PrewarmRadialSurface(Point anchor)
    {
        try
        {
            EnsureRadialForm(anchor).Prewarm();
        }
        catch (Exception exception)
        {
            SessionDiagnostics.Write(
                $"radial prewarm=unhandled exception={exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Cancels any pending radial release and prewarms the radial form once per form lifetime.
    /// Startup probes and requests without a host process are skipped entirely.
    /// </summary>
    private void HandleRadialWarmupForActivation(
        SessionLaunchRequest request,
        string source)
    {
        if (_startupProbe || request.HostProcessId <= 0)
        {
            return;
        }

        CancelScheduledRadialRelease();
        if (_radialForm is not null)
        {
            return;
        }

        if (!RadialWarmupPolicy.ShouldPrewarm(
                _startupProbe,
                request.Surface,
                request.HostProcessId))
        {
            return;
        }

        SessionCloudieRadialForm.WarmLabelFont();
        SessionDiagnostics.Write(
            $"radial prewarm=queued trigger=ppt_binding source={source} " +
            $"pptPid={request.HostProcessId} policy={3}");
        PrewarmRadialSurface(request.Anchor);
    }

    /// <summary>
    /// Starts or restarts the 30000 ms countdown to release the cached radial form, but only when
    /// the policy allows release for the current binding and a form exists.
    /// </summary>
    private void ScheduleRadialReleaseAfterHostDetach()
    {
        if (!RadialWarmupPolicy.ShouldReleaseAfterHostDetach(
                _startupProbe,
                _request.HostProcessId,
                _radialForm is not null))
        {
            return;
        }

        _radialReleaseTimer ??= new System.Windows.Forms.Timer
        {
            Interval = RadialReleaseDelayMilliseconds
        };
        // Removing before adding keeps exactly one Tick handler on the reused timer. Stop followed
        // by Start restarts the full interval when a release is scheduled again.
        _radialReleaseTimer.Tick -= HandleRadialReleaseTimerTick;
        _radialReleaseTimer.Tick += HandleRadialReleaseTimerTick;
        _radialReleaseTimer.Stop();
        _radialReleaseTimer.Start();
        SessionDiagnostics.Write(
            $"radial release=scheduled delayMs={RadialReleaseDelayMilliseconds} " +
            "reason=ppt_detached");
    }

    /// <summary>
    /// Stops a pending release and logs it only when the timer was actually running.
    /// </summary>
    private void CancelScheduledRadialRelease()
    {
        if (_radialReleaseTimer is null)
        {
            return;
        }

        var wasScheduled = _radialReleaseTimer.Enabled;
        _radialReleaseTimer.Stop();
        if (wasScheduled)
        {
            SessionDiagnostics.Write("radial release=cancelled reason=ppt_rebound");
        }
    }

    /// <summary>
    /// The policy is checked again at tick time because a host may have been bound during the
    /// delay. If it was, the form stays.
    /// </summary>
    private void HandleRadialReleaseTimerTick(object? sender, EventArgs e)
    {
        _radialReleaseTimer?.Stop();
        if (!RadialWarmupPolicy.ShouldReleaseAfterHostDetach(
                _startupProbe,
                _request.HostProcessId,
                _radialForm is not null)
            || Volatile.Read(ref _shuttingDown) != 0)
        {
            return;
        }

        // The fields are cleared and the form's handlers detached before Shutdown and Dispose, so
        // events raised during release do not return the session to tray.
        var form = _radialForm;
        _radialForm = null;
        _activeRadialForm = null;
        if (form is null)
        {
            return;
        }

        form.Dismissed -= HandleRadialDismissed;
        form.SurfaceReady -= HandleSessionSurfaceReady;
        form.FormClosed -= HandleRadialFormClosed;
        try
        {
            form.Shutdown();
        }
        catch
        {
            // 资源已经处于终态时，释放 WebView2 与窗口句柄是第一优先级。
        }
        try
        {
            form.Dispose();
        }
        catch
        {
            // 释放必须继续。
        }
        SessionDiagnostics.Write(
            "radial release=completed reason=ppt_detached webview=disposed");
    }

    /// <summary>
    /// Returns the cached radial form, or creates one and wires its scale, action, dismiss, ready
    /// and close events. The anchor matters only when a new form is created.
    /// </summary>
    private SessionCloudieRadialForm EnsureRadialForm(Point anchor)
    {
        if (_radialForm is not null)
        {
            return _radialForm;
        }

        var form = new SessionCloudieRadialForm(anchor);
        // Scaling is allowed only while this form is the active radial and its owner window is a
        // frame of the bound host kind in the bound process. Begin and Step create the runtime
        // host on demand, while End uses only an existing one.
        form.ScaleInteraction = new RadialScaleInteraction(
            () => _session.State == ShellSessionState.Radial
                && ReferenceEquals(form, _activeRadialForm)
                && form.CanInteractWithOwner(new IntPtr(_request.OwnerWindow))
                && Win32.GetWindowProcessIdValue(
                    new IntPtr(_request.OwnerWindow)) == _request.PowerPointProcessId
                && Win32.IsPresentationFrameWindow(
                    new IntPtr(_request.OwnerWindow),
                    _request.HostKind),
            () => EnsureRuntimeHost().BeginScale(
                new IntPtr(_request.OwnerWindow)),
            input => EnsureRuntimeHost().StepScale(input),
            () => _runtimeHost?.EndScale());
        // Without a runtime host, the form reads a disabled state with value 100 and a placeholder
        // message.
        form.ReadScaleState = () => _runtimeHost?.ScaleState
            ?? new RadialScaleState(false, 100, "请先在 PPT 中选中对象");
        form.ActionRequested += (_, action) => HandleRadialAction(action);
        form.Dismissed += HandleRadialDismissed;
        form.SurfaceReady += HandleSessionSurfaceReady;
        form.FormClosed += HandleRadialFormClosed;
        _radialForm = form;
        return form;
    }

    /// <summary>
    /// Dismissal counts only while the state is Radial and the sender is the active radial form.
    /// Dismissals from a prewarmed or replaced form are logged and ignored.
    /// </summary>
    private void HandleRadialDismissed(object? sender, EventArgs e)
    {
        if (!ShouldHandleRadialLifecycleEvent(
            _session.State,
            ReferenceEquals(sender, _activeRadialForm)))
        {
            SessionDiagnostics.Write(
                $"radial dismiss=ignored reason=inactive current={_session.State}");
            return;
        }

        ReturnToTray("radial_dismissed");
    }

    /// <summary>
    /// Close events during a transition or a shutdown come from the session's own disposal and are
    /// ignored before the active-form check.
    /// </summary>
    private void HandleRadialFormClosed(object? sender, FormClosedEventArgs e)
    {
        if (_transitioning || Volatile.Read(ref _shuttingDown) != 0)
        {
            return;
        }

        if (!ShouldHandleRadialLifecycleEvent(
            _session.State,
            ReferenceEquals(sender, _activeRadialForm)))
        {
            SessionDiagnostics.Write(
                $"radial close=ignored reason=inactive current={_session.State}");
            return;
        }
        ReturnToTray("radial_closed");
    }

    /// <summary>
    /// Dispatches a radial action string. "shortcut:" runs an add-in shortcut and returns to tray,
    /// "feature:" opens the named feature, known names map to fixed features or surfaces, and any
    /// other action runs on the runtime host. For example, "shortcut:copy" runs shortcut "copy",
    /// and "ImageEffects" opens feature "imageEffects".
    /// </summary>
    private void HandleRadialAction(RadialActionRequest request)
    {
        var action = request.Action;
        if (action.StartsWith("shortcut:", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix test ignores case, and the slice removes exactly the prefix's length,
            // keeping the rest as written.
            var shortcutId = action["shortcut:".Length..];
            var executed = _addInBridge.ExecuteShortcut(
                shortcutId,
                850);
            SessionDiagnostics.Write(
                $"radial command={shortcutId} ok={executed}");
            ReturnToTray(executed ? "radial_command_complete" : "radial_command_failed");
            return;
        }

        if (action.StartsWith("feature:", StringComparison.OrdinalIgnoreCase))
        {
            Activate(_request with
            {
                Surface = "feature",
                FeatureId = action["feature:".Length..]
            }, "internal");
            return;
        }

        // Matching is case-insensitive through ToLowerInvariant. Each named case reactivates
        // through Activate, so the radial is replaced by the feature surface.
        switch (action.ToLowerInvariant())
        {
            case "fontreplace":
                Activate(_request with { Surface = "feature", FeatureId = "font" }, "internal");
                return;
            case "themereplace":
                Activate(_request with { Surface = "feature", FeatureId = "theme" }, "internal");
                return;
            case "timeline":
                Activate(_request with { Surface = "feature", FeatureId = "timeline" }, "internal");
                return;
            case "dreamina":
                Activate(_request with { Surface = "feature", FeatureId = "dreamina" }, "internal");
                return;
            case "imagetextextract":
                Activate(_request with { Surface = "feature", FeatureId = "ocr" }, "internal");
                return;
            case "backgroundremoval":
                Activate(_request with { Surface = "feature", FeatureId = "backgroundRemoval" }, "internal");
                return;
            case "imageeffects":
                Activate(_request with { Surface = "feature", FeatureId = "imageEffects" }, "internal");
                return;
            case "material":
                Activate(_request with { Surface = "material", FeatureId = string.Empty }, "internal");
                return;
            case "settings":
                Activate(_request with { Surface = "settings", FeatureId = string.Empty }, "internal");
                return;
            default:
                // Actions handled by the runtime host also end the radial, with a reason that
                // records whether the host executed them.
                var executed = EnsureRadialActionHost()
                    .ExecuteAction(action, request.CtrlKey, request.Button);
                SessionDiagnostics.Write(
                    $"radial action={action} executed={executed}");
                ReturnToTray(executed ? "radial_action_complete" : "radial_action_rejected");
                return;
        }
    }

    private SessionFeatureHost EnsureRadialActionHost()
    {
        return EnsureRuntimeHost();
    }

    /// <summary>
    /// Lazily creates the host shared by radial actions, scaling and every feature except timeline.
    /// It is bound to the host kind and process at creation, and a rebind disposes it.
    /// </summary>
    private SessionFeatureHost EnsureRuntimeHost()
    {
        if (_runtimeHost is not null)
        {
            return _runtimeHost;
        }

        _runtimeHost = new SessionFeatureHost(
            CancellationToken.None,
            _request.HostKind,
            _request.HostProcessId,
            _settings);
        _runtimeHost.SurfaceClosed += HandleSessionSurfaceClosed;
        _runtimeHost.SurfaceReady += HandleSessionSurfaceReady;
        return _runtimeHost;
    }

    /// <summary>
    /// Handles a "command" request. Missing process ID, owner window or UI process ID are filled
    /// from the current binding, and the result replaces the stored binding.
    /// </summary>
    private void HandleSessionCommand(SessionLaunchRequest request, string source)
    {
        var effective = request with
        {
            PowerPointProcessId = request.PowerPointProcessId > 0
                ? request.PowerPointProcessId
                : _request.PowerPointProcessId,
            OwnerWindow = request.OwnerWindow != 0
                ? request.OwnerWindow
                : _request.OwnerWindow,
            UiProcessId = request.UiProcessId > 0
                ? request.UiProcessId
                : _request.UiProcessId
        };
        _request = effective;
        UpdateRuntimeBinding(effective);
        // A command arriving while stopped moves the state machine to Tray without creating a
        // surface.
        if (_session.State == ShellSessionState.Stopped)
        {
            _session.BeginTray();
        }

        // An input-state feature ID updates the interceptor, "shortcutPriorityRefresh" requests a
        // priority refresh, and any other ID leaves executed false. A missing interceptor also
        // gives false.
        var executed =
            SessionShortcutInputStatePolicy.TryParseFeatureId(
                effective.FeatureId,
                out var mode)
                ? _shortcutInterceptor?.UpdatePowerPointInputState(
                    effective.PowerPointProcessId,
                    mode) == true
                : effective.FeatureId.Equals(
                    "shortcutPriorityRefresh",
                    StringComparison.OrdinalIgnoreCase)
                    ? _shortcutInterceptor?.RequestPriorityRefresh(
                        "vsto_pipe") == true
                    : false;
        SessionDiagnostics.Write(
            $"command source={source} id={effective.FeatureId} executed={executed} " +
            $"pptPid={effective.PowerPointProcessId} owner=0x{effective.OwnerWindow:X}");
    }

    /// <summary>
    /// Realtime path for input-state commands. It updates the interceptor directly and changes
    /// neither state, surface nor binding. Requests for another host kind, another positive process
    /// ID, another surface or an unknown feature ID return false.
    /// </summary>
    private bool TryHandleRealtimeCommand(SessionLaunchRequest request)
    {
        if (request.HostKind != _request.HostKind
            || (request.HostProcessId > 0
                && request.HostProcessId != _request.HostProcessId))
        {
            return false;
        }

        if (!request.Surface.Equals("command", StringComparison.OrdinalIgnoreCase)
            || !SessionShortcutInputStatePolicy.TryParseFeatureId(
                request.FeatureId,
                out var mode))
        {
            return false;
        }

        _shortcutInterceptor?.UpdatePowerPointInputState(
            request.PowerPointProcessId,
            mode);
        return true;
    }

    /// <summary>
    /// Lazily creates a separate host used only for the timeline feature, so its content is kept
    /// apart from the runtime host's.
    /// </summary>
    private SessionFeatureHost EnsureTimelineHost()
    {
        if (_timelineHost is not null)
        {
            return _timelineHost;
        }

        _timelineHost = new SessionFeatureHost(
            CancellationToken.None,
            _request.HostKind,
            _request.HostProcessId,
            _settings);
        _timelineHost.SurfaceClosed += HandleSessionSurfaceClosed;
        _timelineHost.SurfaceReady += HandleSessionSurfaceReady;
        SessionDiagnostics.Write("timelineHost=created dedicated=true");
        return _timelineHost;
    }

    /// <summary>
    /// Chooses the timeline host or the runtime host, marks it as the shown host before opening,
    /// and opens the feature under the owner window.
    /// </summary>
    private void ShowFeature(
        string featureId,
        SessionLaunchRequest request,
        CancellationToken surfaceLifetime)
    {
        var dedicated = RequiresDedicatedFeatureHost(featureId);
        var host = dedicated ? EnsureTimelineHost() : EnsureRuntimeHost();
        _featureHost = host;
        SessionDiagnostics.Write(
            $"state=Feature feature={featureId} hooks=1 webviews={(featureId.Equals("material", StringComparison.OrdinalIgnoreCase) ? 0 : 1)} dedicated={dedicated}");
        host.Open(featureId, new IntPtr(request.OwnerWindow));
    }

    /// <summary>
    /// Reuses the cached settings host or creates it once. Marking it as _featureHost before Open
    /// lets its ready and close events pass the stale-host checks.
    /// </summary>
    private void ShowSettings(
        SessionLaunchRequest request,
        CancellationToken surfaceLifetime)
    {
        var host = _settingsHost;
        if (host is null)
        {
            host = new SessionFeatureHost(
                CancellationToken.None,
                _request.HostKind,
                _request.HostProcessId,
                _settings);
            host.SurfaceClosed += HandleSessionSurfaceClosed;
            host.SurfaceReady += HandleSessionSurfaceReady;
            _settingsHost = host;
        }

        _featureHost = host;
        SessionDiagnostics.Write("state=Settings hooks=1 webviews=1");
        host.Open(
            "settings",
            new IntPtr(request.OwnerWindow));
    }

    /// <summary>
    /// Only the shown host, or a sender that is not a feature host, can end the current surface.
    /// Closes during a transition are already accounted for by the transition itself.
    /// </summary>
    private void HandleSessionSurfaceClosed(object? sender, EventArgs e)
    {
        // 宿主重绑会主动关闭旧实例；只允许当前宿主的关闭事件介入新实例状态机。
        if (sender is SessionFeatureHost closedHost
            && !ReferenceEquals(closedHost, _featureHost))
        {
            SessionDiagnostics.Write(
                $"surfaceClosed=ignored reason=stale_host current={_session.State}");
            return;
        }

        // 窗口切换时会关闭旧设置窗口；该关闭事件不能覆盖正在迁移的状态机。
        if (!_transitioning)
        {
            ReturnToTray("surface_closed");
        }
    }

    /// <summary>
    /// Opens settings from the tray, anchored at the current cursor position and keeping the bound
    /// host.
    /// </summary>
    private void HandleTrayOpenSettings(object? sender, EventArgs e)
    {
        Activate(_request with
        {
            Surface = "settings",
            FeatureId = string.Empty,
            Anchor = Cursor.Position
        }, "tray");
    }

    /// <summary>
    /// Opens the radial from the tray at the cursor. It still needs the bound host's frame to be
    /// foreground, or TryValidateRadialActivation rejects it.
    /// </summary>
    private void HandleTrayOpenRadial(object? sender, EventArgs e)
    {
        Activate(_request with
        {
            Surface = "radial",
            FeatureId = string.Empty,
            Anchor = Cursor.Position
        }, "tray");
    }

    /// <summary>
    /// Opening settings first creates the settings host if needed, so the update check has a host
    /// to run in. If the activation was dropped, the host may be absent and no check runs.
    /// </summary>
    private void HandleTrayCheckForUpdates(object? sender, EventArgs e)
    {
        HandleTrayOpenSettings(sender, e);
        _settingsHost?.CheckForUpdates();
    }

    /// <summary>
    /// The tray toggle goes through the settings host when it exists. Otherwise the setting is
    /// saved, the shortcut manager, add-in and interceptor are updated directly, and in both cases
    /// the tray mark is synced.
    /// </summary>
    private void HandleTrayAltTakeoverChanged(bool enabled)
    {
        if (Volatile.Read(ref _shuttingDown) != 0)
        {
            return;
        }

        // 设置宿主尚未创建时，直接写入配置并通知加载项。
        if (_settingsHost is not null)
        {
            _settingsHost.SetAltTakeoverEnabled(enabled);
        }
        else
        {
            _settings.AltTakeoverEnabled = enabled;
            _settings.Save();
            new ShortcutManager().Save(_settings.ShortcutLayerEnabled, enabled);
            _addInBridge.SetAltTakeoverEnabled(enabled, 80);
            _shortcutInterceptor?.RequestPriorityRefresh("tray_alt_takeover");
        }

        _trayIcon?.SetAltTakeoverEnabled(enabled);
        SessionDiagnostics.Write($"tray altTakeover={enabled}");
    }

    /// <summary>
    /// Restarts only if a restart could be scheduled. Otherwise the session keeps running and shows
    /// a failure notice, and no fail-safe is armed.
    /// </summary>
    private void HandleTrayRestart(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _shuttingDown) != 0)
        {
            return;
        }

        if (!SessionRestartCoordinator.TrySchedule(_request))
        {
            _trayIcon?.ShowRestartFailedNotification();
            return;
        }
        ArmRestartShutdownFailSafe();
        Shutdown("tray_restart");
    }

    /// <summary>
    /// Exit arms the same fail-safe as restart, so a release that hangs still ends the process.
    /// </summary>
    private void HandleTrayExit(object? sender, EventArgs e)
    {
        // 退出时先关闭全局快捷键入口。
        ShortcutSessionGate.Suspend();
        ArmRestartShutdownFailSafe();
        Shutdown("tray_exit");
    }

    /// <summary>
    /// Starts the thread-pool probe with no initial delay, then every 750 ms. The ??= keeps a
    /// second call from creating another timer.
    /// </summary>
    private void StartShortcutStateHealthMonitor()
    {
        _shortcutStateHealthTimer ??= new System.Threading.Timer(
            _ => ProbeAndRecoverShortcutState(),
            null,
            0,
            ShortcutStateHealthPeriodMilliseconds);
    }

    /// <summary>
    /// Runs on a thread-pool thread. It checks whether the bound host's shortcut workspace is in
    /// the foreground, throttles full status reads, keeps older add-ins' listener enabled, and
    /// re-enables the listener when the recovery policy asks. Any exception is only logged.
    /// </summary>
    private void ProbeAndRecoverShortcutState()
    {
        if (Volatile.Read(ref _shuttingDown) != 0 ||
            Interlocked.CompareExchange(ref _shortcutStateHealthProbeRunning, 1, 0) != 0)
        {
            return;
        }

        try
        {
            var foregroundHost = Win32.IsPresentationProcessAlive(
                    _request.HostProcessId,
                    _request.HostKind) &&
                Win32.IsPresentationShortcutWorkspaceWindow(
                    Win32.GetForegroundWindow(),
                    _request.HostKind);
            // Exchange stores the new foreground value and returns the old one in a single step,
            // so a 0-to-1 change is seen by exactly one probe.
            var wasPowerPointForeground = Interlocked.Exchange(
                ref _lastShortcutProbePowerPointForeground,
                foregroundHost ? 1 : 0) != 0;
            var activatedPowerPointForeground =
                foregroundHost && !wasPowerPointForeground;
            // Nothing runs while the host is not in the foreground, and the sequence counter does
            // not advance.
            if (!foregroundHost)
            {
                return;
            }

            var sequence = Interlocked.Increment(ref _shortcutHealthProbeSequence);
            var cachedPolicyVersion = Volatile.Read(
                ref _lastShortcutReliabilityPolicyVersion);

            // Known older policy: the listener is re-enabled on every tick, and a full status read
            // happens only when that succeeds and the sequence is a multiple of 12. The keep-alive
            // log is written on the 1st and every 96th success, about every 72 s at 750 ms.
            if (!activatedPowerPointForeground &&
                cachedPolicyVersion > 0 &&
                cachedPolicyVersion < ShortcutStateRecoveryPolicy.CurrentReliabilityPolicyVersion)
            {
                if (_addInBridge.SetShortcutListenerEnabled(true, 120))
                {
                    var keepAliveCount = Interlocked.Increment(
                        ref _legacyShortcutKeepAliveCount);
                    if (keepAliveCount == 1 || keepAliveCount % 96 == 0)
                    {
                        SessionDiagnostics.Write(
                            $"shortcutKeepAlive=active policy={cachedPolicyVersion} " +
                            $"count={keepAliveCount}");
                    }

                    if (sequence % LegacyShortcutDetailedProbeInterval != 0)
                    {
                        return;
                    }
                }
            }
            else if (!activatedPowerPointForeground &&
                cachedPolicyVersion >= ShortcutStateRecoveryPolicy.CurrentReliabilityPolicyVersion &&
                sequence % 4 != 0)
            {
                return;
            }

            var status = _addInBridge.GetShortcutStatus(120);
            if (status.Available)
            {
                Volatile.Write(
                    ref _lastShortcutReliabilityPolicyVersion,
                    status.ReliabilityPolicyVersion);
            }

            var cachedProcessId = Volatile.Read(
                ref _lastShortcutRuntimeProcessId);
            // A switch is reported only when both the cached and the reported process IDs are
            // positive and differ, so the first status after a reset never counts.
            var switchedPowerPoint = status.Available &&
                status.PptProcessId > 0 &&
                cachedProcessId > 0 &&
                status.PptProcessId != cachedProcessId;
            if (status.Available && status.PptProcessId > 0)
            {
                Volatile.Write(
                    ref _lastShortcutRuntimeProcessId,
                    status.PptProcessId);
            }

            // Hosts that need the legacy keep-alive get the listener re-enabled and skip the
            // recovery decision for this tick.
            if (ShortcutStateRecoveryPolicy.RequiresLegacyStateKeepAlive(
                status,
                status.Enabled,
                foregroundHost))
            {
                if (_addInBridge.SetShortcutListenerEnabled(true, 120))
                {
                    var keepAliveCount = Interlocked.Increment(
                        ref _legacyShortcutKeepAliveCount);
                    SessionDiagnostics.Write(
                        $"shortcutKeepAlive=started policy={status.ReliabilityPolicyVersion} " +
                        $"pid={status.PptProcessId} count={keepAliveCount}");
                }
                else
                {
                    SessionDiagnostics.Write(
                        $"shortcutKeepAlive=failed policy={status.ReliabilityPolicyVersion} " +
                        $"pid={status.PptProcessId}");
                }

                return;
            }

            var lastRecoveryTick = Interlocked.Read(ref _lastShortcutStateRecoveryTick);
            // With no earlier recovery, the elapsed time is passed as long.MaxValue instead of a
            // difference from 0.
            var recoveryCooldownElapsedMilliseconds = lastRecoveryTick <= 0
                ? long.MaxValue
                : Environment.TickCount64 - lastRecoveryTick;
            if (!ShortcutStateRecoveryPolicy.ShouldRecover(
                status,
                status.Enabled,
                foregroundHost,
                activatedPowerPointForeground,
                switchedPowerPoint,
                recoveryCooldownElapsedMilliseconds))
            {
                return;
            }

            // The recovery time is stored before the refresh call, so even a failed refresh counts
            // toward the cooldown.
            Interlocked.Exchange(
                ref _lastShortcutStateRecoveryTick,
                Environment.TickCount64);
            SessionDiagnostics.Write(
                $"shortcutRecovery=start policy={2} " +
                $"pid={status.PptProcessId} cacheAgeMs={status.StateCacheAgeMs} " +
                $"decision={status.LastDecisionReason}:{status.LastDecisionAgeMs}ms");
            var refreshed = _addInBridge.SetShortcutListenerEnabled(true, 160);
            SessionDiagnostics.Write(
                $"shortcutRecovery=complete refreshed={refreshed}");
        }
        catch (Exception exception)
        {
            SessionDiagnostics.Write(
                $"shortcutRecovery=failed exception={exception.GetType().Name}");
        }
        finally
        {
            // The guard is cleared in finally, so an early return or an exception cannot block
            // later probes.
            Interlocked.Exchange(ref _shortcutStateHealthProbeRunning, 0);
        }
    }

    /// <summary>
    /// Without a tray, as in a startup probe, returning to tray means shutting down. Otherwise the
    /// cursor hint and foreign-foreground close are turned off, and the state changes to Tray
    /// before the surface is disposed.
    /// </summary>
    private void ReturnToTray(string reason)
    {
        if (_startupProbe || _trayIcon is null)
        {
            Shutdown(reason);
            return;
        }
        if (Volatile.Read(ref _shuttingDown) != 0)
        {
            return;
        }

        _transitioning = true;
        try
        {
            SetCursorRadialActive(false);
            _lifetimeMonitor.SetCloseOnForeignForeground(false);
            _lifetimeMonitor.BeginSurfaceTransition();
            _session.BeginTray();
            DisposeActiveSurface();
            SessionDiagnostics.Write(
                $"state=Tray reason={reason} hooks=1 webviews=0");
        }
        finally
        {
            _transitioning = false;
        }
    }

    /// <summary>
    /// Advances the lifetime monitor and the startup probe only for the shown surface. Ready events
    /// from a prewarmed or inactive radial, or from a host that is not the shown one, are ignored.
    /// </summary>
    private void HandleSessionSurfaceReady(object? sender, EventArgs e)
    {
        if (sender is SessionCloudieRadialForm readyRadial
            && (_session.State != ShellSessionState.Radial
                || !ReferenceEquals(readyRadial, _activeRadialForm)))
        {
            SessionDiagnostics.Write(
                $"surfaceReady=ignored reason=radial_prewarm current={_session.State}");
            return;
        }

        // 只允许当前绑定宿主推进生命周期监视和启动探针状态。
        if (sender is SessionFeatureHost readyHost
            && !ReferenceEquals(readyHost, _featureHost))
        {
            SessionDiagnostics.Write(
                $"surfaceReady=ignored reason=stale_host current={_session.State}");
            return;
        }

        _lifetimeMonitor.NotifySurfaceReady();
        // The startup probe reacts only to its first ready surface, because the existing hold
        // timer blocks repeats. It stops the timeout and exits with code 0 after the 10000 ms
        // hold.
        if (!_startupProbe
            || Volatile.Read(ref _shuttingDown) != 0
            || _startupProbeHoldTimer is not null)
        {
            return;
        }

        _startupProbeTimeoutTimer?.Stop();
        SessionDiagnostics.Write(
            $"startupProbe=ready holdMs={StartupProbeHoldMilliseconds}");
        _startupProbeHoldTimer = new System.Windows.Forms.Timer
        {
            Interval = StartupProbeHoldMilliseconds
        };
        _startupProbeHoldTimer.Tick += (_, _) =>
        {
            _startupProbeHoldTimer?.Stop();
            Environment.ExitCode = 0;
            Shutdown("startup_probe_passed");
        };
        _startupProbeHoldTimer.Start();
    }

    /// <summary>
    /// Arms the startup probe's 20000 ms deadline. If it fires first, it sets exit code 30 before
    /// shutdown, so Shutdown keeps 30 rather than writing 31.
    /// </summary>
    private void StartStartupProbeTimeout()
    {
        if (!_startupProbe)
        {
            return;
        }

        _startupProbeTimeoutTimer = new System.Windows.Forms.Timer
        {
            Interval = StartupProbeTimeoutMilliseconds
        };
        _startupProbeTimeoutTimer.Tick += (_, _) =>
        {
            _startupProbeTimeoutTimer?.Stop();
            Environment.ExitCode = 30;
            Shutdown("startup_probe_timeout");
        };
        _startupProbeTimeoutTimer.Start();
    }

    /// <summary>
    /// An inactive workspace only closes an open radial. In every other state it ends the session.
    /// </summary>
    private void ShutdownForInactiveWorkspace()
    {
        if (_session.State == ShellSessionState.Radial)
        {
            ReturnToTray("workspace_inactive");
            return;
        }

        Shutdown("workspace_inactive");
    }

    /// <summary>
    /// Handles exit of a host process. Startup probes shut down, and exits of any process other
    /// than the bound one are ignored. Otherwise the session stays resident and takes the
    /// highest-ID live host process of the same kind, or 0 if none remains.
    /// </summary>
    private void HandlePowerPointExit(int exitedProcessId)
    {
        if (_startupProbe)
        {
            Shutdown("powerpoint_exited");
            return;
        }

        if (!IsCurrentPowerPointExit(
            _request.PowerPointProcessId,
            exitedProcessId))
        {
            SessionDiagnostics.Write(
                $"powerPointExit=ignored stalePid={exitedProcessId} " +
                $"currentPid={_request.PowerPointProcessId}");
            return;
        }

        var replacementProcessId = FindReplacementPowerPointProcess(
            exitedProcessId,
            _request.HostKind);
        // RebindHostIfNeeded runs with the replacement ID and cleared window fields. The stored
        // binding is then overwritten, so owner window and UI process become zero even when no
        // rebind happened.
        RebindHostIfNeeded(_request with
        {
            PowerPointProcessId = replacementProcessId,
            OwnerWindow = 0,
            UiProcessId = 0
        });
        _request = _request with
        {
            PowerPointProcessId = replacementProcessId,
            // 原进程退出后附加窗口也不再有效；旧值会让下一次唤出漏绑
            OwnerWindow = 0,
            UiProcessId = 0
        };
        UpdateRuntimeBinding(_request);
        ReturnToTray(
            replacementProcessId > 0 ? "powerpoint_rebound" : "powerpoint_detached");
        // With a replacement bound, any pending radial release is cancelled; with none, the cached
        // radial form is released after 30000 ms unless a host binds first.
        if (replacementProcessId > 0)
        {
            CancelScheduledRadialRelease();
        }
        else
        {
            ScheduleRadialReleaseAfterHostDetach();
        }
        SessionDiagnostics.Write(
            $"powerPointExit=resident exitedPid={exitedProcessId} reboundPid={replacementProcessId}");
    }

    /// <summary>
    /// One-shot thread-pool timer that forces Environment.Exit(0) 4000 ms after arming. The ??=
    /// ignores repeated arming, and ExitThreadCore disarms it only at its very end.
    /// </summary>
    private void ArmRestartShutdownFailSafe()
    {
        _restartShutdownFailSafe ??= new System.Threading.Timer(
            _ =>
            {
                SessionDiagnostics.Write("forcedExit=1 reason=tray_restart_timeout");
                Environment.Exit(0);
            },
            null,
            RestartShutdownFailSafeMilliseconds,
            Timeout.Infinite);
    }

    /// <summary>
    /// Starts shutdown once. Later calls from any thread return at once because of the Interlocked
    /// exchange.
    /// </summary>
    private void Shutdown(string reason)
    {
        if (Interlocked.Exchange(ref _shuttingDown, 1) != 0)
        {
            return;
        }
        SetCursorRadialActive(false);

        // A startup probe that ends for any reason other than passing gets exit code 31, unless an
        // earlier step already set a non-zero code such as 30.
        if (_startupProbe
            && !string.Equals(reason, "startup_probe_passed", StringComparison.Ordinal)
            && Environment.ExitCode == 0)
        {
            Environment.ExitCode = 31;
        }

        _shutdownReason = reason;
        _shutdownStopwatch = Stopwatch.StartNew();
        _session.BeginDisposing();
        SessionDiagnostics.Write("state=Disposing reason=" + reason);
        DisposeActiveSurface();
        // ExitThread leads to ExitThreadCore, where the remaining release happens.
        ExitThread();
    }

    /// <summary>
    /// Removes the shown surface without losing the caches. The active radial is only hidden,
    /// cached hosts are only deactivated, and only a host held by no cache field is detached and
    /// disposed. Each step's exceptions are swallowed so the rest still runs.
    /// </summary>
    private void DisposeActiveSurface()
    {
        if (_activeRadialForm is not null)
        {
            try
            {
                _activeRadialForm.HideSurface();
            }
            catch
            {
                // 表面关闭时异常不能阻断退出释放
            }
            _activeRadialForm = null;
        }

        if (_activeForm is not null)
        {
            try
            {
                _activeForm.Close();
            }
            catch
            {
                // 表面关闭时异常不能阻断退出释放
            }
            try
            {
                _activeForm.Dispose();
            }
            catch
            {
                // 退出事件已触发，托盘与钩子清理必须继续
            }
            _activeForm = null;
        }

        if (_featureHost is not null)
        {
            if (ReferenceEquals(_featureHost, _settingsHost))
            {
                try
                {
                    _featureHost.DeactivateSettings();
                }
                catch
                {
                    // 设置页本地停用失败不能阻断托盘返回。
                }
            }
            else if (ReferenceEquals(_featureHost, _runtimeHost))
            {
                try
                {
                    _featureHost.DeactivateFeature();
                }
                catch
                {
                    // 运行态本地停用失败不能阻断托盘返回；宿主内容也不得被关闭。
                }
            }
            else if (ReferenceEquals(_featureHost, _timelineHost))
            {
                try
                {
                    _featureHost.DeactivateFeature();
                }
                catch
                {
                    // 停用动作不能关闭该宿主。
                }
            }
            else
            {
                _featureHost.SurfaceClosed -= HandleSessionSurfaceClosed;
                _featureHost.SurfaceReady -= HandleSessionSurfaceReady;
                try
                {
                    _featureHost.Dispose();
                }
                catch
                {
                    // 宿主已经异常退出时仍要完成本地清理。
                }
            }
            _featureHost = null;
        }
    }

    /// <summary>
    /// Can be reached without Shutdown, so it sets the shutting-down flag and starts the stopwatch
    /// itself. Timers and the interceptor stop first so no tick or hook acts on objects being
    /// released. The fail-safe is disarmed only at the end, so it still covers a hang in these
    /// steps.
    /// </summary>
    protected override void ExitThreadCore()
    {
        Interlocked.Exchange(ref _shuttingDown, 1);
        _versionUpdateMonitor?.Dispose();
        SetCursorRadialActive(false);

        _shutdownStopwatch ??= Stopwatch.StartNew();
        _session.BeginDisposing();
        _startupProbeHoldTimer?.Stop();
        _startupProbeHoldTimer?.Dispose();
        _startupProbeHoldTimer = null;
        _startupProbeTimeoutTimer?.Stop();
        _startupProbeTimeoutTimer?.Dispose();
        _startupProbeTimeoutTimer = null;
        _radialReleaseTimer?.Stop();
        _radialReleaseTimer?.Dispose();
        _radialReleaseTimer = null;
        // Change to Infinite stops further thread-pool ticks before Dispose. A probe already
        // running sees _shuttingDown on its next tick.
        _shortcutStateHealthTimer?.Change(
            Timeout.Infinite,
            Timeout.Infinite);
        _shortcutStateHealthTimer?.Dispose();
        _shortcutStateHealthTimer = null;
        _shortcutInterceptor?.Dispose();
        _shortcutInterceptor = null;
        DisposeActiveSurface();
        // The cached radial form is shut down and disposed here, whether or not it was the active
        // one.
        if (_radialForm is not null)
        {
            _radialForm.SurfaceReady -= HandleSessionSurfaceReady;
            try
            {
                _radialForm.Shutdown();
            }
            catch
            {
                // 选择器停止异常不能阻断本地释放
            }
            try
            {
                _radialForm.Dispose();
            }
            catch
            {
                // 选择器原生窗口异常退出不能阻断退出释放
            }
            _radialForm = null;
        }
        if (_settingsHost is not null)
        {
            _settingsHost.SurfaceClosed -= HandleSessionSurfaceClosed;
            _settingsHost.SurfaceReady -= HandleSessionSurfaceReady;
            try
            {
                _settingsHost.Dispose();
            }
            catch
            {
                // 设置页宿主异常退出不能阻断退出释放
            }
            _settingsHost = null;
        }
        if (_runtimeHost is not null)
        {
            _runtimeHost.SurfaceClosed -= HandleSessionSurfaceClosed;
            _runtimeHost.SurfaceReady -= HandleSessionSurfaceReady;
            try
            {
                _runtimeHost.Dispose();
            }
            catch
            {
                // 运行态宿主异常退出不能阻断退出释放
            }
            _runtimeHost = null;
        }
        if (_timelineHost is not null)
        {
            _timelineHost.SurfaceClosed -= HandleSessionSurfaceClosed;
            _timelineHost.SurfaceReady -= HandleSessionSurfaceReady;
            try
            {
                _timelineHost.Dispose();
            }
            catch
            {
                // 退出必须继续，并只释放本状态机持有的专用宿主。
            }
            _timelineHost = null;
        }
        if (_trayIcon is not null)
        {
            _trayIcon.OpenSettingsRequested -= HandleTrayOpenSettings;
            _trayIcon.OpenRadialRequested -= HandleTrayOpenRadial;
            _trayIcon.RestartRequested -= HandleTrayRestart;
            _trayIcon.ExitRequested -= HandleTrayExit;
            _trayIcon.CheckForUpdatesRequested -= HandleTrayCheckForUpdates;
            _trayIcon.AltTakeoverChanged -= HandleTrayAltTakeoverChanged;
            _trayIcon.Dispose();
        }
        _lifetimeMonitor.Dispose();
        _activationServer.Dispose();
        _session.CompleteStop();
        SessionDiagnostics.Write(
            $"state=Stopped reason={_shutdownReason} " +
            $"releaseMs={_shutdownStopwatch.ElapsedMilliseconds} hooks=0 webviews=0");
        _session.Dispose();
        _restartShutdownFailSafe?.Change(Timeout.Infinite, Timeout.Infinite);
        _restartShutdownFailSafe?.Dispose();
        _restartShutdownFailSafe = null;
        base.ExitThreadCore();
    }

    /// <summary>
    /// Sets the add-in's cursor hint through the current bridge. Failures are swallowed, so showing
    /// or hiding the radial never depends on it.
    /// </summary>
    private void SetCursorRadialActive(bool active)
    {
        try
        {
            _addInBridge.SetCursorRadialActive(active, 120);
        }
        catch
        {
            // 光标策略仅用于提示；形态选择器显示状态不得因它被阻断。
        }
    }

    /// <summary>
    /// Maps a surface name to a state with exact, case-sensitive matching. "material" counts as
    /// Feature, and any other string, including an empty one, becomes Settings.
    /// </summary>
    private static ShellSessionState ResolveState(string surface)
    {
        return surface switch
        {
            "tray" => ShellSessionState.Tray,
            "radial" => ShellSessionState.Radial,
            "feature" or "material" => ShellSessionState.Feature,
            _ => ShellSessionState.Settings
        };
    }

    /// <summary>
    /// Same surface and same feature ID, both compared ignoring case.
    /// </summary>
    private static bool IsSameFeatureRequest(
        SessionLaunchRequest current,
        SessionLaunchRequest requested)
    {
        return string.Equals(
                current.Surface,
                requested.Surface,
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                current.FeatureId,
                requested.FeatureId,
                StringComparison.OrdinalIgnoreCase);
    }

    internal static bool ShouldCloseOnForeignForeground(ShellSessionState state)
    {
        return state == ShellSessionState.Radial;
    }

    /// <summary>
    /// Checks that the request's owner window roots in a frame of the bound host kind, in the
    /// request's process, and that this root is the foreground root. The first failed condition
    /// names the reason.
    /// </summary>
    private static bool TryValidateRadialActivation(
        SessionLaunchRequest request,
        out string rejectionReason)
    {
        rejectionReason = string.Empty;
        var owner = Win32.GetRootWindow(new IntPtr(request.OwnerWindow));
        var foreground = Win32.GetRootWindow(Win32.GetForegroundWindow());
        var ownerProcessId = Win32.GetWindowProcessIdValue(owner);
        var ownerIsPowerPointFrame = Win32.IsPresentationFrameWindow(owner, request.HostKind);
        if (IsBoundRadialActivation(
            request.PowerPointProcessId,
            owner,
            ownerProcessId,
            ownerIsPowerPointFrame,
            foreground))
        {
            return true;
        }

        // Reasons are chosen in order: missing owner, owner not a host frame, process mismatch,
        // owner not in the foreground. "invalid_owner" covers what remains, such as a non-positive
        // process ID when every other check passes.
        rejectionReason = owner == IntPtr.Zero
            ? "missing_owner"
            : !ownerIsPowerPointFrame
                ? "owner_not_bound_host"
                : ownerProcessId != request.PowerPointProcessId
                    ? "owner_process_mismatch"
                    : foreground != owner
                        ? "owner_not_foreground"
                        : "invalid_owner";
        return false;
    }

    /// <summary>
    /// For example, with process 4120, owner root 0x1A and owner process 4120 as a frame, the
    /// activation is accepted only when the foreground root is also 0x1A.
    /// </summary>
    internal static bool IsBoundRadialActivation(
        int powerPointProcessId,
        nint ownerRoot,
        int ownerProcessId,
        bool ownerIsPowerPointFrame,
        nint foregroundRoot)
    {
        return powerPointProcessId > 0
            && ownerRoot != IntPtr.Zero
            && ownerProcessId == powerPointProcessId
            && ownerIsPowerPointFrame
            && foregroundRoot == ownerRoot;
    }

    /// <summary>
    /// Only "timeline", in any letter case, uses the dedicated host.
    /// </summary>
    internal static bool RequiresDedicatedFeatureHost(string featureId)
    {
        return string.Equals(
            featureId,
            "timeline",
            StringComparison.OrdinalIgnoreCase);
    }

    internal static bool ShouldHandleRadialLifecycleEvent(
        ShellSessionState state,
        bool senderIsActiveRadial)
    {
        return state == ShellSessionState.Radial
            && senderIsActiveRadial;
    }

    /// <summary>
    /// A non-positive current process ID never matches, so exits reported while unbound are
    /// ignored.
    /// </summary>
    internal static bool IsCurrentPowerPointExit(
        int currentProcessId,
        int exitedProcessId)
    {
        return currentProcessId > 0
            && currentProcessId == exitedProcessId;
    }

    /// <summary>
    /// Picks the highest positive, distinct candidate other than the exited one, or 0 when none
    /// remains. For example, exited 4120 with candidates 4120, 900, 5300, 900 and 0 gives 5300.
    /// </summary>
    internal static int SelectReplacementPowerPointProcess(
        int exitedProcessId,
        IEnumerable<int> candidateProcessIds)
    {
        return candidateProcessIds
            .Where(processId => processId > 0 && processId != exitedProcessId)
            .Distinct()
            .OrderByDescending(processId => processId)
            .FirstOrDefault();
    }

    /// <summary>
    /// Collects processes under every name of the host kind and removes duplicate IDs. Processes
    /// that have exited, or whose state cannot be read, are skipped. Every Process object is
    /// disposed, and any failure yields 0, meaning no replacement.
    /// </summary>
    private static int FindReplacementPowerPointProcess(
        int exitedProcessId,
        PresentationHostKind hostKind = PresentationHostKind.PowerPoint)
    {
        try
        {
            var processes = PresentationHosts.Resolve(hostKind).ProcessNames
                .SelectMany(name => Process.GetProcessesByName(name))
                .GroupBy(process => process.Id)
                .Select(group => group.First())
                .ToArray();
            try
            {
                return SelectReplacementPowerPointProcess(
                    exitedProcessId,
                    processes
                        .Where(process =>
                        {
                            try
                            {
                                return !process.HasExited;
                            }
                            catch
                            {
                                return false;
                            }
                        })
                        .Select(process => process.Id));
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
        catch
        {
            return 0;
        }
    }
}
