// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2: the control that hosts one CoreWebView2 (see CoreWebView2.cs).
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>
/// It draws nothing but its back colour, which DefaultBackgroundColor sets; the real control shows
/// the page.
/// </summary>
public class WebView2 : Control
{
    private double _zoomFactor = 1.0;
    private Uri? _source;

    public event EventHandler? ZoomFactorChanged;

    /// <summary>
    /// This is the only CoreWebView2 event forwarded; the real control also forwards
    /// NavigationStarting, ContentLoading, WebMessageReceived and others.
    /// </summary>
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public double ZoomFactor
    {
        get => _zoomFactor;
        set
        {
            if (_zoomFactor == value)
            {
                return;
            }
            _zoomFactor = value;
            ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public Uri? Source
    {
        get => _source;
        set
        {
            _source = value;
            if (value is null)
            {
                return;
            }
            if (CoreWebView2 is null)
            {
                _ = EnsureCoreWebView2Async();
                return;
            }
            CoreWebView2.Navigate(value.AbsoluteUri);
        }
    }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null)
        {
            return;
        }
        var context = SynchronizationContext.Current;
        environment ??= await CoreWebView2Environment.CreateAsync().ConfigureAwait(true);
        if (CoreWebView2 is not null)
        {
            return;
        }
        CoreWebView2 = new CoreWebView2(environment, context);
        CoreWebView2.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
        if (_source is not null)
        {
            CoreWebView2.Navigate(_source.AbsoluteUri);
        }
    }

    public void Stop() => CoreWebView2?.Stop();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.Dispose();
        }
        base.Dispose(disposing);
    }
}
