using SyvaRix.Services;

namespace SyvaRix.Session;

/// <summary>
/// Checks for a new version in the background while the session runs (the service throttles the
/// checks itself) and tells the user once per prompt interval through the tray.
/// </summary>
internal sealed class SessionVersionUpdateMonitor : IDisposable
{
    internal const int FirstCheckDelayMilliseconds = 60_000;
    private readonly SessionTrayIcon _tray;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly CancellationTokenSource _stopping = new();

    public SessionVersionUpdateMonitor(SessionTrayIcon tray)
    {
        _tray = tray;
        _timer = new System.Windows.Forms.Timer { Interval = FirstCheckDelayMilliseconds };
        _timer.Tick += HandleTick;
        _timer.Start();
    }

    private async void HandleTick(object? sender, EventArgs e)
    {
        _timer.Interval = (int)VersionUpdateService.FailureRetryInterval.TotalMilliseconds;
        try
        {
            var service = VersionUpdateService.Current;
            var update = await service.CheckAsync(false, _stopping.Token);
            if (update is null || _stopping.IsCancellationRequested || !service.ShouldPrompt(update.LatestVersion))
            {
                return;
            }
            _tray.ShowUpdateAvailableNotification(update.LatestVersion);
            service.MarkPrompted(update.LatestVersion);
        }
        catch (Exception exception)
        {
            SessionDiagnostics.Write($"versionUpdate check=failed exception={exception.GetType().Name}");
        }
    }

    public void Dispose()
    {
        _stopping.Cancel();
        _timer.Stop();
        _timer.Dispose();
    }
}
