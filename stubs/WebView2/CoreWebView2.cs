// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2. It runs no script. A navigation to an existing file
// succeeds, anything else fails. The page side is a folder under the environment's user-data folder,
// Pages/<process id>-<n>/, so a person can play the page:
//   source.txt  the address of the loaded document;
//   scripts.log every script the program runs in the page (ExecuteScriptAsync), one per line;
//   inbox/      each *.json file dropped here is posted to the program as the page's web message
//               (WebMessageReceived, WebMessageAsJson = the file's text), in name order, then deleted.
using System.Diagnostics;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2 : IDisposable
{
    private static int _instanceCount;
    private readonly SynchronizationContext? _context;
    private readonly Timer _inboxTimer;
    private readonly object _sync = new();
    private long _navigationCount;
    private string _source = "about:blank";
    private bool _documentLoaded;
    private bool _suspended;
    private bool _disposed;

    internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext? context)
    {
        _context = context;
        PageFolder = Path.Combine(
            environment.UserDataFolder,
            "Pages",
            Process.GetCurrentProcess().Id + "-" + Interlocked.Increment(ref _instanceCount));
        InboxFolder = Path.Combine(PageFolder, "inbox");
        Directory.CreateDirectory(InboxFolder);
        File.WriteAllText(Path.Combine(PageFolder, "source.txt"), _source);
        _inboxTimer = new Timer(_ => DeliverInbox(), null, 100, 100);
    }

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    public event EventHandler<CoreWebView2ContentLoadingEventArgs>? ContentLoading;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public CoreWebView2Settings Settings { get; } = new();

    /// <summary>
    /// The page runs in this process, so this is the host's own id; the real control reports a
    /// separate browser process.
    /// </summary>
    public uint BrowserProcessId => (uint)Process.GetCurrentProcess().Id;

    public string Source => _source;

    public string PageFolder { get; }

    public string InboxFolder { get; }

    public void Navigate(string uri)
    {
        var navigationId = (ulong)Interlocked.Increment(ref _navigationCount);
        lock (_sync)
        {
            _documentLoaded = false;
        }
        Raise(() => NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri, navigationId)));
        // Only existing local files load. Any other address, web addresses included, ends at once
        // in a failed NavigationCompleted with CannotConnect instead of being fetched.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var address) || !address.IsFile || !File.Exists(address.LocalPath))
        {
            Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.CannotConnect, navigationId)));
            return;
        }
        lock (_sync)
        {
            _source = uri;
            _documentLoaded = true;
        }
        File.WriteAllText(Path.Combine(PageFolder, "source.txt"), uri);
        Raise(() => ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs()));
        Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown, navigationId)));
    }

    /// <summary>
    /// The script is only logged and never run, and the result is always the JSON text null,
    /// whatever the script would have returned.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        lock (_sync)
        {
            File.AppendAllText(Path.Combine(PageFolder, "scripts.log"), javaScript.Replace("\r", " ").Replace("\n", " ") + "\n");
        }
        return Task.FromResult("null");
    }

    public Task<bool> TrySuspendAsync()
    {
        lock (_sync)
        {
            _suspended = true;
        }
        return Task.FromResult(true);
    }

    public void Resume()
    {
        lock (_sync)
        {
            _suspended = false;
        }
    }

    // Navigations complete at once, so there is nothing in flight to stop.
    public void Stop()
    {
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
        }
        _inboxTimer.Dispose();
    }

    private void DeliverInbox()
    {
        string source;
        lock (_sync)
        {
            if (_disposed || _suspended || !_documentLoaded)
            {
                return;
            }
            source = _source;
        }
        string[] files;
        try
        {
            files = Directory.GetFiles(InboxFolder, "*.json");
        }
        catch (IOException)
        {
            return;
        }
        Array.Sort(files, StringComparer.Ordinal);
        foreach (var file in files)
        {
            string json;
            try
            {
                json = File.ReadAllText(file);
                File.Delete(file);
            }
            catch (IOException)
            {
                continue;
            }
            Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, json)));
        }
    }

    /// <summary>
    /// With no synchronization context the handler runs on the calling thread, which for inbox
    /// messages is a timer thread; the real control raises its events on the UI thread.
    /// </summary>
    private void Raise(Action raise)
    {
        if (_context is null)
        {
            raise();
            return;
        }
        _context.Post(_ => raise(), null);
    }
}
