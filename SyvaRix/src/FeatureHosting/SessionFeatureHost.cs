/*
 * Wraps a MainForm built in session-bootstrap mode and forwards a session's calls to it: opening
 * and reactivating surfaces, hiding panels, running actions and driving radial scaling. The form's
 * ready and closed events are reposted as this host's own events through the synchronization
 * context captured at construction, so subscribers run there rather than inside the form's
 * handler. One _disposed flag gates the public methods. After disposal, calls that open, act or
 * begin work throw, while hide, end and update calls return silently. Calls that open or
 * reactivate a surface first rebind the form to the given owner window.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using AlvoMex.Presentation;
using SyvaRix.Forms;
using SyvaRix.Models;
using SyvaRix.Session;

namespace SyvaRix.FeatureHosting;

internal sealed class SessionFeatureHost : IDisposable
{
    private readonly MainForm _form;
    /// <summary>
    /// Target for event callbacks, so handlers run on the thread that built the host.
    /// </summary>
    private readonly SynchronizationContext _uiContext;
    /// <summary>
    /// 0 while live, 1 once disposed; an int so Interlocked.Exchange can set it atomically.
    /// </summary>
    private int _disposed;

    public SessionFeatureHost(
        CancellationToken sessionLifetime,
        PresentationHostKind hostKind = PresentationHostKind.PowerPoint,
        int hostProcessId = 0,
        AppSettings? settings = null)
    {
        // With no current context, a WinForms context is created for the constructing thread, so
        // posts still return to it.
        _uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _form = new MainForm(
            previewMode: false,
            createHiddenControlWindowForPreview: false,
            bootstrapSession: true,
            sessionLifetime: sessionLifetime,
            hostKind: hostKind,
            hostProcessId: hostProcessId,
            settings: settings);
        // Both handlers are detached again in Dispose before the form is torn down.
        _form.SessionSurfaceClosed += HandleSurfaceClosed;
        _form.SessionSurfaceReady += HandleSurfaceReady;
        SessionDiagnostics.Write(
            $"featureHost=created host={PresentationHosts.ToProtocolValue(hostKind)} " +
            $"hostPid={hostProcessId} thread={Environment.CurrentManagedThreadId}");
    }

    public event EventHandler? SurfaceClosed;

    public event EventHandler? SurfaceReady;

    public void CheckForUpdates()
    {
        // After disposal this is a silent no-op, unlike the opening methods, which throw.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        _form.CheckVersionUpdateFromPanel();
    }

    public void SetAltTakeoverEnabled(bool enabled)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        _form.SetAltTakeoverFromSessionTray(enabled);
    }

    public void Open(string featureId, IntPtr ownerWindow)
    {
        // Throws ObjectDisposedException once Dispose has set the flag.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        SessionDiagnostics.Write(
            $"featureHost=open feature={featureId} owner=0x{ownerWindow.ToInt64():X} " +
            $"thread={Environment.CurrentManagedThreadId}");
        // The owner window is rebound before preparing and opening, so the surface attaches to the
        // current host window.
        _form.UpdateSessionHostWindowBinding(ownerWindow);
        _form.PrepareSessionReuse();
        _form.OpenSessionSurface(featureId, ownerWindow);
        // For the settings surface (a blank id or "settings" in any case, e.g. "Settings"), if it
        // is already ready, the host announces readiness itself by posting SurfaceReady.
        if (string.IsNullOrWhiteSpace(featureId) ||
            string.Equals(featureId, "settings", StringComparison.OrdinalIgnoreCase))
        {
            if (_form.IsSessionSettingsReady)
            {
                PostToSessionThread(() => SurfaceReady?.Invoke(this, EventArgs.Empty));
            }
        }
    }

    public void ReactivateSettings(IntPtr ownerWindow)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        _form.UpdateSessionHostWindowBinding(ownerWindow);
        _form.ShowSettingsPanelFromExternalActivation(ownerWindow);
    }

    public void DeactivateSettings()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        _form.HideSettingsPanelForSession();
    }

    public void DeactivateFeature()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        _form.HideFeaturePanelForSession();
    }

    public bool ReactivateFeature(string featureId, IntPtr ownerWindow)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        _form.UpdateSessionHostWindowBinding(ownerWindow);
        // Returns the form's own result for whether the feature was reactivated.
        return _form.ReactivateSessionFeature(featureId, ownerWindow);
    }

    public bool ExecuteAction(string action, bool ctrlKey, string button)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Reuse is prepared before the action runs, as Open does before opening.
        _form.PrepareSessionReuse();
        return _form.ExecuteSessionAction(action, ctrlKey, button);
    }

    public RadialScaleState ScaleState => _form.SessionScaleState;

    public bool BeginScale(IntPtr ownerWindow)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        _form.PrepareSessionReuse();
        _form.UpdateSessionHostWindowBinding(ownerWindow);
        return _form.BeginSessionScale();
    }

    public bool StepScale(SessionRadialInputEvent input)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The input event is unpacked into its direction and its Ctrl, Shift and Alt flags for the
        // form.
        return _form.StepSessionScale(input.Direction, input.CtrlKey, input.ShiftKey, input.AltKey);
    }

    public void EndScale()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        _form.EndSessionScale();
    }

    private void HandleSurfaceClosed(object? sender, EventArgs e)
    {
        PostToSessionThread(() => SurfaceClosed?.Invoke(this, EventArgs.Empty));
    }

    private void HandleSurfaceReady(object? sender, EventArgs e)
    {
        PostToSessionThread(() => SurfaceReady?.Invoke(this, EventArgs.Empty));
    }

    private void PostToSessionThread(Action action)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        // The flag is checked again when the callback runs, because Dispose may occur between
        // posting and execution; such late callbacks are dropped.
        _uiContext.Post(_ =>
        {
            if (Volatile.Read(ref _disposed) == 0)
            {
                action();
            }
        }, null);
    }

    public void Dispose()
    {
        // Only the first caller flips the flag and proceeds; repeated or concurrent calls return
        // at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        SessionDiagnostics.Write($"featureHost=disposing thread={Environment.CurrentManagedThreadId}");
        // Each teardown step has its own try block, so a failure in one, which is swallowed, never
        // skips the rest: end scaling, detach handlers, request exit, then dispose the form.
        try
        {
            _form.EndSessionScale();
        }
        catch
        {
        }
        _form.SessionSurfaceClosed -= HandleSurfaceClosed;
        _form.SessionSurfaceReady -= HandleSurfaceReady;
        try
        {
            _form.RequestSessionExit();
        }
        catch
        {
        }
        try
        {
            _form.Dispose();
        }
        catch
        {
        }
        SessionDiagnostics.Write("featureHost=disposed");
    }
}
