namespace SyvaRix.Services
{
    /// <summary>
    /// The update-cache cleanup whose snapshot reader BraleFenUpdateCacheCleanup.cs declares. Nothing in this
    /// tree reads or cleans the cache yet, so it holds only the two types that delegate names.
    /// </summary>
    internal static class AlvoMexUpdateCacheCleanup
    {
        internal sealed class VerifiedDirectoryBoundary
        {
        }

        internal sealed class ControlledFileSnapshot
        {
        }
    }
}
