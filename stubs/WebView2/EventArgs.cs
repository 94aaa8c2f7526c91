// Stand-in for the WebView2 event arguments (Microsoft.Web.WebView2.Core) the forms read.
namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebErrorStatus
{
    Unknown = 0,
    CannotConnect = 12,
    HostNameNotResolved = 13,
    OperationCanceled = 14
}

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited = 0,
    RenderProcessExited = 1
}

public enum CoreWebView2ProcessFailedReason
{
    Unexpected = 0
}

/// <summary>
/// It offers only the JSON form; the real class also has TryGetWebMessageAsString.
/// </summary>
public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
    {
        Source = source;
        WebMessageAsJson = webMessageAsJson;
    }

    public string Source { get; }

    public string WebMessageAsJson { get; }
}

/// <summary>
/// It has no Cancel property, so a handler can't stop a navigation as it can with the real class.
/// </summary>
public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
    {
        Uri = uri;
        NavigationId = navigationId;
    }

    public string Uri { get; }

    public ulong NavigationId { get; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus, ulong navigationId)
    {
        IsSuccess = isSuccess;
        WebErrorStatus = webErrorStatus;
        NavigationId = navigationId;
    }

    public bool IsSuccess { get; }

    public CoreWebView2WebErrorStatus WebErrorStatus { get; }

    public ulong NavigationId { get; }
}

public sealed class CoreWebView2ContentLoadingEventArgs : EventArgs
{
}

// Never raised: the stand-in has no browser process that could fail.
public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }

    public CoreWebView2ProcessFailedReason Reason { get; }

    public int ExitCode { get; }

    public string ProcessDescription { get; } = string.Empty;
}
