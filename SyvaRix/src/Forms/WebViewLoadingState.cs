namespace SyvaRix.Forms;

// Tracks one page load of a feature panel: the loading surface may close once the navigation has
// completed and the page has reported that its shell rendered. Reports from an older document are ignored.
internal sealed class WebViewLoadingState
{
    private string? _uri;
    private ulong _navigationId;
    private bool _navigated;
    private bool _painted;
    private bool _failed;

    public void Begin(string? uri, ulong navigationId)
    {
        _uri = uri;
        _navigationId = navigationId;
        _navigated = false;
        _painted = false;
        _failed = false;
    }

    public void Fail() => _failed = true;

    public bool Accepts(string? source) =>
        !_failed && (_uri is null || string.Equals(_uri, source, StringComparison.OrdinalIgnoreCase));

    public bool CompleteNavigation(ulong navigationId)
    {
        if (_failed || (_navigationId != 0 && navigationId != _navigationId))
        {
            return false;
        }
        _navigated = true;
        return _painted;
    }

    public bool CompletePaint(string? source)
    {
        if (!Accepts(source))
        {
            return false;
        }
        _painted = true;
        return _navigated;
    }
}
