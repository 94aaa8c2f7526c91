/*
 * Two helpers for an embedded interface in a Windows Forms window. WebViewLoadingSurface is a
 * full-size overlay panel: it shows a localized "preparing" message, switches to a "taking longer"
 * message with a retry button if a 12-second timer fires while still waiting, can show a failure
 * state, and hides on Complete. The retry and close buttons call actions supplied by the owner.
 * WebViewSuspendCoordinator guards suspend and resume requests with one lock: a suspend request
 * runs the supplied async delegate, concurrent requests share its task, and an active request that
 * arrives mid-suspend triggers a resume as soon as the suspend finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlvoMex.Shared;
using SyvaRix.Services;
using SyvaRix.Session;
using SyvaRix.Utilities;

namespace SyvaRix.Forms;

internal sealed class WebViewLoadingSurface : Panel
{
    private readonly Label _heading;
    private readonly Label _detail;
    private readonly Button _retry;
    private readonly Button _close;
    private readonly System.Windows.Forms.Timer _slowTimer;
    private readonly Font _headingFont;
    private readonly Font _detailFont;
    private readonly bool _english;
    /// <summary>
    /// True while a load is pending; the timer tick and OnVisibleChanged check it so the slow
    /// message never replaces a failure or appears after Complete.
    /// </summary>
    private bool _waiting = true;

    public WebViewLoadingSurface(bool english, Action retry, Action close)
    {
        _english = english;
        Dock = DockStyle.Fill;
        BackColor = SoftUiPalette.BackgroundAlt;
        ForeColor = SoftUiPalette.Ink;
        Padding = new Padding(24);
        AccessibleName = english ? "Interface loading status" : "界面加载状态";

        _heading = new Label { AutoSize = true };
        // Width 260 with height 0 makes the detail text wrap at 260 pixels while the label still
        // grows vertically.
        _detail = new Label { AutoSize = true, MaximumSize = new Size(260, 0) };
        _retry = new Button { AutoSize = true, FlatStyle = FlatStyle.Flat };
        _close = new Button { AutoSize = true, FlatStyle = FlatStyle.Flat };
        _slowTimer = new System.Windows.Forms.Timer { Interval = 12000 };
        _headingFont = BraleFenTypography.Create(12F, FontStyle.Bold, GraphicsUnit.Point);
        _detailFont = BraleFenTypography.Create(9F, FontStyle.Regular, GraphicsUnit.Point);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = BackColor,
            ColumnCount = 1,
            RowCount = 3
        };
        // The two 50% rows around the auto-sized middle row center the content vertically, and
        // Anchor None centers it horizontally in its cell.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

        var content = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Anchor = AnchorStyles.None
        };
        _heading.Font = _headingFont;
        _heading.Margin = new Padding(0, 0, 0, 12);
        _detail.Font = _detailFont;
        _detail.Margin = new Padding(0, 0, 0, 18);

        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        _retry.Text = english ? "Retry" : "重试";
        _close.Text = english ? "Close" : "关闭";
        _retry.Padding = _close.Padding = new Padding(12, 5, 12, 5);
        _retry.Font = _close.Font = _detailFont;
        _retry.FlatAppearance.BorderColor = _close.FlatAppearance.BorderColor = Color.FromArgb(210, 219, 239);
        _retry.BackColor = _close.BackColor = Color.White;
        _retry.Click += (_, _) => retry();
        _close.Click += (_, _) => close();

        actions.Controls.AddRange(new Control[] { _retry, _close });
        content.Controls.AddRange(new Control[] { _heading, _detail, actions });
        layout.Controls.Add(content, 0, 1);
        Controls.Add(layout);

        // Stopping first makes the timer one-shot: after 12000 ms of uninterrupted waiting it
        // swaps in the slow message once and reveals retry.
        _slowTimer.Tick += (_, _) =>
        {
            _slowTimer.Stop();
            if (!_waiting || IsDisposed)
            {
                return;
            }
            _heading.Text = _english ? "Taking a little longer" : "界面加载稍慢";
            _detail.Text = _english ? "You can wait, retry, or close this window." : "可以继续等待，也可以重试或关闭窗口。";
            _retry.Visible = true;
        };
        BeginLoading();
    }

    public void BeginLoading()
    {
        if (IsDisposed)
        {
            return;
        }
        // Stopping before a later Start resets the countdown, so calling BeginLoading again for a
        // retry gives a fresh 12-second interval.
        _slowTimer.Stop();
        _waiting = true;
        _heading.Text = _english ? "Preparing the interface" : "正在准备界面";
        _detail.Text = _english ? "Opening BraleFen. First launch may take a moment." : "正在打开云帆，首次加载可能需要一点时间。";
        _retry.Visible = false;
        Visible = true;
        BringToFront();
        // Visible reads false while an ancestor is hidden, so the timer only starts when the panel
        // is really shown; otherwise OnVisibleChanged starts it later.
        if (Visible)
        {
            _slowTimer.Start();
        }
    }

    public void ShowFailure()
    {
        if (IsDisposed)
        {
            return;
        }
        // Clearing _waiting keeps a later visibility change or a pending tick from restarting the
        // slow message over the failure text.
        _waiting = false;
        _slowTimer.Stop();
        _heading.Text = _english ? "Unable to load the interface" : "界面未能加载";
        _detail.Text = _english ? "Retry to reopen this interface, or close the window." : "请重试以重新加载界面，也可以先关闭窗口。";
        _retry.Visible = true;
        Visible = true;
        BringToFront();
    }

    public void Complete()
    {
        _waiting = false;
        _slowTimer.Stop();
        Visible = false;
    }

    /// <summary>
    /// Changes only the detail text; the heading and the retry button's visibility stay as they
    /// were.
    /// </summary>
    public void ShowRetryDeferred()
    {
        _detail.Text = _english
            ? "Still preparing components. Please wait before retrying, or close this window."
            : "组件仍在准备，请稍候再重试；也可以先关闭窗口。";
    }

    /// <summary>
    /// Pauses the slow timer while hidden and restarts it, from the full interval, when shown again
    /// during a pending load.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible && _waiting)
        {
            _slowTimer.Start();
        }
        else
        {
            _slowTimer.Stop();
        }
    }

    /// <summary>
    /// The timer is released before the base call; the fonts are released after it, once the child
    /// labels and buttons that use them have been disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _slowTimer.Dispose();
        }
        base.Dispose(disposing);
        if (disposing)
        {
            _headingFont.Dispose();
            _detailFont.Dispose();
        }
    }
}

internal sealed class WebViewSuspendCoordinator : IDisposable
{
    private readonly object _sync = new();
    private readonly Func<Task<bool>> _suspendAsync;
    private readonly Action _resume;
    private readonly Action _resumed;
    /// <summary>
    /// Starts true, so the view counts as active until the first suspend request.
    /// </summary>
    private bool _activeRequested = true;
    private bool _suspendInProgress;
    private bool _suspended;
    private bool _notifyWhenResumed;
    private bool _disposed;
    /// <summary>
    /// Handed to callers that request a suspend while one is already running, so they all await the
    /// same completion.
    /// </summary>
    private Task _pendingSuspend = Task.CompletedTask;

    public WebViewSuspendCoordinator(Func<Task<bool>> suspendAsync, Action resume, Action resumed)
    {
        _suspendAsync = suspendAsync;
        _resume = resume;
        _resumed = resumed;
    }

    public Task RequestSuspendAsync()
    {
        TaskCompletionSource? completion = null;
        lock (_sync)
        {
            // Once suspended, or after Dispose, no second call to the suspend delegate is made.
            if (_disposed || _suspended)
            {
                return Task.CompletedTask;
            }
            // Records the inactive intent even when joining a running suspend, so its completion
            // keeps the view suspended instead of resuming.
            _activeRequested = false;
            _notifyWhenResumed = false;
            if (_suspendInProgress)
            {
                return _pendingSuspend;
            }
            _suspendInProgress = true;
            // Continuations run asynchronously so awaiting callers do not run inline inside
            // TrySetResult in CompleteSuspendAsync.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingSuspend = completion.Task;
        }
        // Not awaited here; CompleteSuspendAsync catches delegate exceptions and always completes
        // the task.
        _ = CompleteSuspendAsync(completion);
        return completion.Task;
    }

    public void RequestActive(bool notifyWhenResumed)
    {
        var resumeNow = false;
        var resumeNotify = false;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            // Only the first active request after an inactive one sets the notify flag; repeated
            // calls while already active leave it unchanged.
            if (!_activeRequested)
            {
                _activeRequested = true;
                _notifyWhenResumed = notifyWhenResumed;
            }
            // If a suspend is still running, nothing resumes here; CompleteSuspendAsync sees
            // _activeRequested and resumes when it finishes.
            if (_suspended)
            {
                _suspended = false;
                resumeNow = true;
                resumeNotify = _notifyWhenResumed;
                _notifyWhenResumed = false;
            }
        }
        if (resumeNow)
        {
            ResumeCore(resumeNotify);
        }
    }

    /// <summary>
    /// Example: a suspend starts, then RequestActive(true) arrives before the delegate returns
    /// true; _activeRequested is true, so this resumes with notify and _suspended never becomes
    /// true.
    /// </summary>
    private async Task CompleteSuspendAsync(TaskCompletionSource completion)
    {
        bool suspended;
        try
        {
            suspended = await _suspendAsync();
        }
        catch
        {
            // A throwing delegate is handled as a suspend that did not happen.
            suspended = false;
        }
        var resumeNow = false;
        var resumeNotify = false;
        lock (_sync)
        {
            _suspendInProgress = false;
            if (!_disposed && suspended)
            {
                if (_activeRequested)
                {
                    resumeNow = true;
                    resumeNotify = _notifyWhenResumed;
                    _notifyWhenResumed = false;
                }
                else
                {
                    _suspended = true;
                }
            }
            else if (!suspended)
            {
                // The view stayed active, so no resume will follow and a pending notify request is
                // dropped.
                _notifyWhenResumed = false;
            }
        }
        if (resumeNow)
        {
            ResumeCore(resumeNotify);
        }
        // Set after any resume, so awaiting callers observe the final state.
        completion.TrySetResult();
    }

    /// <summary>
    /// Runs outside the lock; an exception from either callback is caught and discarded, so it
    /// reaches neither the caller nor the suspend task.
    /// </summary>
    private void ResumeCore(bool notify)
    {
        try
        {
            _resume();
            if (notify)
            {
                _resumed();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only sets flags: a running suspend still completes its task but will not resume, and later
    /// requests return immediately.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _activeRequested = false;
            _notifyWhenResumed = false;
        }
    }
}
