/*
 * RemoveStaleFolders first checks the cache root through VerifiedDirectoryBoundary.TryVerify. It
 * then passes each subfolder to TryRemoveFolder, as long as the subfolder's name is a GUID in the
 * N format and it is not the folder to keep. TryRemoveFolder uses a snapshot reader to check that
 * each path lies inside the boundary and is not a link. It then deletes the folder's files and
 * finally the emptied folder. Each failure yields one warning, and the warnings are joined into a
 * single string.
 */
namespace SyvaRix.Services
{
    /// <summary>
    /// Removes the update cache VerifiedInstallerUpdateService leaves behind: the folders
    /// %TEMP%\AlvoMex\update\&lt;guid&gt; it downloads into. Only those folders are removed, and only inside the
    /// cache folder once it is verified to be a real directory (neither it nor AlvoMex a link); a link, an
    /// unknown subfolder or a failure leaves its folder in place and is reported as a warning, never thrown.
    /// </summary>
    internal static class AlvoMexUpdateCacheCleanup
    {
        public static string CacheRoot => Path.Combine(Path.GetTempPath(), "AlvoMex", "update");

        // Removes every cache folder under cacheRoot but keepFolder; returns the warnings, or "" when none.
        public static string RemoveStaleFolders(string cacheRoot, string keepFolder)
        {
            // A missing cache root is not a warning; there is simply nothing to clean.
            if (!Directory.Exists(cacheRoot))
            {
                return string.Empty;
            }
            if (!VerifiedDirectoryBoundary.TryVerify(cacheRoot, out var boundary, out var warning))
            {
                return warning;
            }
            // Both sides are compared as full paths, ignoring case, so a relative or differently
            // written keepFolder still matches.
            var keep = Path.GetFullPath(keepFolder);
            var warnings = new List<string>();
            foreach (var folder in Directory.GetDirectories(boundary.FullPath))
            {
                // Folders whose names are not GUIDs in the N format (32 hex digits, no hyphens)
                // are skipped without a warning, for example "temp" or a hyphenated GUID.
                if (Guid.TryParseExact(Path.GetFileName(folder), "N", out _)
                    && !string.Equals(Path.GetFullPath(folder), keep, StringComparison.OrdinalIgnoreCase)
                    && !TryRemoveFolder(boundary, folder, ReadSnapshot, out warning))
                {
                    warnings.Add(warning);
                }
            }
            // Warnings are joined with a full-width semicolon; with no warnings the result is an
            // empty string.
            return string.Join("；", warnings);
        }

        /// <summary>
        /// RemoveStaleFolders passes ReadSnapshot as readSnapshot.
        /// </summary>
        private static bool TryRemoveFolder(VerifiedDirectoryBoundary boundary, string folder, ControlledCacheSnapshotReader readSnapshot, out string warning)
        {
            try
            {
                // The folder itself is checked before its contents are listed.
                if (!readSnapshot(boundary, folder, out var folderSnapshot, out warning))
                {
                    return false;
                }
                // Entries are checked and deleted one at a time. A subdirectory or a refused entry
                // stops the removal, and files already deleted stay deleted.
                foreach (var entry in Directory.GetFileSystemEntries(folderSnapshot.FullPath))
                {
                    if (!readSnapshot(boundary, entry, out var snapshot, out warning))
                    {
                        return false;
                    }
                    if (snapshot.IsDirectory)
                    {
                        warning = "更新缓存中有未知目录，已保留：" + entry;
                        return false;
                    }
                    File.Delete(snapshot.FullPath);
                }
                // A non-recursive delete succeeds only on the folder just emptied. Anything added
                // in the meantime makes it throw IOException, which becomes a warning.
                Directory.Delete(folderSnapshot.FullPath, recursive: false);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warning = "无法删除更新缓存 " + folder + "：" + exception.Message;
                return false;
            }
        }

        // The default ControlledCacheSnapshotReader: an entry inside the boundary that is no link.
        internal static bool ReadSnapshot(VerifiedDirectoryBoundary boundary, string path, out ControlledFileSnapshot snapshot, out string warning)
        {
            snapshot = null!;
            var fullPath = Path.GetFullPath(path);
            // Contains requires the path to start with the boundary plus a separator. So for a
            // boundary ending in update, the root itself and a sibling such as update2\x are both
            // rejected.
            if (!boundary.Contains(fullPath))
            {
                warning = "更新缓存路径不在缓存目录内：" + path;
                return false;
            }
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(fullPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warning = "无法读取更新缓存 " + path + "：" + exception.Message;
                return false;
            }
            // A reparse point is refused, not followed.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                warning = "更新缓存中的链接已保留：" + path;
                return false;
            }
            snapshot = new ControlledFileSnapshot(fullPath, attributes);
            warning = string.Empty;
            return true;
        }

        internal sealed class VerifiedDirectoryBoundary
        {
            private VerifiedDirectoryBoundary(string fullPath)
            {
                FullPath = fullPath;
            }

            public string FullPath { get; }

            public bool Contains(string fullPath) =>
                fullPath.StartsWith(FullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

            // The cache folder and its parent must be real directories: through a link the cleanup would
            // reach folders it does not own.
            public static bool TryVerify(string root, out VerifiedDirectoryBoundary boundary, out string warning)
            {
                boundary = null!;
                // Trailing separators are trimmed, so Contains puts exactly one separator after
                // FullPath.
                var fullPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
                // Both the cache folder and its parent must carry the Directory attribute without
                // ReparsePoint. A failure to read either one's attributes also refuses the whole
                // cleanup.
                foreach (var directory in new[] { fullPath, Path.GetDirectoryName(fullPath) })
                {
                    try
                    {
                        var attributes = File.GetAttributes(directory);
                        if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            warning = "更新缓存目录不是受控目录：" + directory;
                            return false;
                        }
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        warning = "无法校验更新缓存目录 " + directory + "：" + exception.Message;
                        return false;
                    }
                }
                boundary = new VerifiedDirectoryBoundary(fullPath);
                warning = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Keeps the path and the attributes read at check time. IsDirectory answers from those
        /// attributes, not from a fresh read.
        /// </summary>
        internal sealed class ControlledFileSnapshot(string fullPath, FileAttributes attributes)
        {
            public string FullPath { get; } = fullPath;

            public bool IsDirectory => (attributes & FileAttributes.Directory) != 0;
        }
    }
}
