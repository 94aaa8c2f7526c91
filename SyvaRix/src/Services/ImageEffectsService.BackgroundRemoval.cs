namespace SyvaRix.Services;

// The picture the image-effects session hands to background removal, and whether it is the same
// input as the last one handed over (then the removal is a repeat).
internal sealed partial class ImageEffectsService
{
    private string _processSignature = string.Empty;
    private string _lastBackgroundRemovalSignature = string.Empty;

    public bool TryGetCurrentProcessSource(out string? sourcePath, out string? error)
    {
        if (!TryGetSourcePath(out var path))
        {
            sourcePath = null;
            error = "当前没有可抠图的图片";
            return false;
        }
        lock (_sync)
        {
            _processSignature = path + "|" + File.GetLastWriteTimeUtc(path).Ticks + "|" + new FileInfo(path).Length;
        }
        sourcePath = path;
        error = null;
        return true;
    }

    public bool InputMatchesLastCompletedBackgroundRemovalSignature()
    {
        lock (_sync)
        {
            var repeat = _processSignature.Length > 0 && _processSignature == _lastBackgroundRemovalSignature;
            _lastBackgroundRemovalSignature = _processSignature;
            return repeat;
        }
    }
}
