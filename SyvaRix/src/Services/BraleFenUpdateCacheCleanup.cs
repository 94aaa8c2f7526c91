/*
 * Delegate that reads a file snapshot within a verified directory boundary; it returns a bool and
 * passes out the snapshot and a warning.
 */
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SyvaRix.Services
{
    internal delegate bool ControlledCacheSnapshotReader(
        AlvoMexUpdateCacheCleanup.VerifiedDirectoryBoundary boundary,
        string path,
        out AlvoMexUpdateCacheCleanup.ControlledFileSnapshot snapshot,
        out string warning);
}
