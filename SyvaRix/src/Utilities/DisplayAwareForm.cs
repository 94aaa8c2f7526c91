/*
 * Base form that notices when it has moved to another monitor, when its work area or DPI changed,
 * or when Windows broadcasts a settings or display change, and then runs OnDisplayMetricsChanged
 * once on the UI thread. A cached signature of device name, work area and DPI, taken at the
 * window's reference point, decides whether a move matters. Subclasses may override
 * OnDisplayMetricsChanged; the default keeps the window inside its current work area and repaints
 * it together with its children.
 */
namespace SyvaRix.Utilities;

public abstract class DisplayAwareForm : Form
{
    private const int WmSettingChange = 0x001A;
    private const int WmDisplayChange = 0x007E;
    private const int WmDpiChanged = 0x02E0;

    /// <summary>
    /// True while a refresh has been posted but has not yet run.
    /// </summary>
    private bool _displayRefreshQueued;
    /// <summary>
    /// The cached signature starts empty with DPI 0, so the first capture always reports a change.
    /// </summary>
    private string _displayDeviceName = string.Empty;
    private Rectangle _displayWorkingArea = Rectangle.Empty;
    private int _displayDpi;

    // Use the window centre, falling back to the cursor while the window has no size yet.
    protected Point CurrentDisplayReferencePoint =>
        Width > 0 && Height > 0
            ? new Point(Left + Width / 2, Top + Height / 2)
            : Cursor.Position;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Seeds the signature once a handle exists; OnLocationChanged ignores moves that happen
        // before then.
        CaptureDisplaySignature();
    }

    // Refresh only when the monitor, work area or DPI really changed, so
    // dragging inside one monitor does not cause repaints.
    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        if (IsHandleCreated && CaptureDisplaySignature())
        {
            QueueDisplayMetricsRefresh();
        }
    }

    protected override void WndProc(ref Message message)
    {
        // These three messages queue a refresh without comparing signatures, after default
        // handling has run, since a settings change can alter the work area or DPI without the
        // window moving.
        var displayMayHaveChanged = message.Msg is WmSettingChange or WmDisplayChange or WmDpiChanged;
        base.WndProc(ref message);
        if (displayMayHaveChanged)
        {
            QueueDisplayMetricsRefresh();
        }
    }

    protected virtual void OnDisplayMetricsChanged()
    {
        KeepInsideCurrentWorkingArea();
        Invalidate(true);
    }

    // Several display messages collapse into one queued refresh.
    protected void QueueDisplayMetricsRefresh()
    {
        // BeginInvoke needs a live handle, so nothing is posted while the form is disposing or has
        // no handle yet.
        if (_displayRefreshQueued || IsDisposed || Disposing || !IsHandleCreated)
        {
            return;
        }

        _displayRefreshQueued = true;
        try
        {
            BeginInvoke(() =>
            {
                // Cleared first so messages arriving during the refresh can queue another one;
                // recapturing the signature makes later moves compare against the new state.
                _displayRefreshQueued = false;
                if (IsDisposed || Disposing)
                {
                    return;
                }

                CaptureDisplaySignature();
                OnDisplayMetricsChanged();
            });
        }
        catch
        {
            // If BeginInvoke throws, the flag is reset so a later message can try again.
            _displayRefreshQueued = false;
        }
    }

    protected void KeepInsideCurrentWorkingArea()
    {
        if (WindowState == FormWindowState.Minimized || Width <= 0 || Height <= 0)
        {
            return;
        }

        // Example: a 400-wide window at Left 1800 on a work area spanning 0 to 1920 moves to Left
        // 1520. A window wider than the work area gets maxLeft equal to the left edge, so it is
        // pinned there.
        var workingArea = Screen.FromRectangle(Bounds).WorkingArea;
        var maxLeft = Math.Max(workingArea.Left, workingArea.Right - Width);
        var maxTop = Math.Max(workingArea.Top, workingArea.Bottom - Height);
        var clamped = new Point(
            Math.Clamp(Left, workingArea.Left, maxLeft),
            Math.Clamp(Top, workingArea.Top, maxTop));
        if (Location != clamped)
        {
            Location = clamped;
        }
    }

    private bool CaptureDisplaySignature()
    {
        var referencePoint = CurrentDisplayReferencePoint;
        var screen = Screen.FromPoint(referencePoint);
        var dpi = Win32.GetEffectiveDpiForPoint(referencePoint);

        // Any difference counts: device name compared case-insensitively, work area, or DPI. The
        // new values are stored whether or not they changed.
        var changed = !string.Equals(_displayDeviceName, screen.DeviceName, StringComparison.OrdinalIgnoreCase)
            || _displayWorkingArea != screen.WorkingArea
            || _displayDpi != dpi;
        _displayDeviceName = screen.DeviceName;
        _displayWorkingArea = screen.WorkingArea;
        _displayDpi = dpi;
        return changed;
    }
}
