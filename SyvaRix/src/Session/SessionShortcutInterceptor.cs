namespace SyvaRix.Session;

/// <summary>
/// The shell side of shortcut routing: which PowerPoint (process, owner frame, UI process) the
/// session is bound to and whether its input is in command or text-editing state.
/// </summary>
internal sealed class SessionShortcutInterceptor : IDisposable
{
    private int _hostProcessId;
    private IntPtr _ownerWindow;
    private int _uiProcessId;
    private SessionShortcutInputMode _inputMode;
    private bool _disposed;

    public void UpdateHostBinding(int hostProcessId, IntPtr ownerWindow, int uiProcessId)
    {
        if (_hostProcessId != hostProcessId)
        {
            _inputMode = SessionShortcutInputMode.Unknown;
        }
        _hostProcessId = hostProcessId;
        _ownerWindow = ownerWindow;
        _uiProcessId = uiProcessId;
    }

    public bool UpdatePowerPointInputState(int processId, SessionShortcutInputMode mode)
    {
        if (_disposed || processId <= 0 || processId != _hostProcessId)
        {
            return false;
        }
        _inputMode = mode;
        SessionDiagnostics.Write($"shortcutInput mode={mode} pptPid={processId}");
        return true;
    }

    public bool RequestPriorityRefresh(string reason)
    {
        if (_disposed || _hostProcessId <= 0)
        {
            return false;
        }
        SessionDiagnostics.Write(
            $"shortcutPriority refresh reason={reason} pptPid={_hostProcessId} " +
            $"owner=0x{_ownerWindow.ToInt64():X} uiPid={_uiProcessId} mode={_inputMode}");
        return true;
    }

    public void Dispose()
    {
        _disposed = true;
    }
}
