/*
 * Builds real folders and symbolic links under a unique temp directory, then calls
 * AlvoMexUpdateCacheCleanup.RemoveStaleFolders with a cache root and the current download folder.
 * Each test checks which files survive and the warning string returned. Dispose removes the whole
 * temp tree.
 */
using System.Diagnostics;
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.Services;

public sealed class UpdateCacheCleanupTests : IDisposable
{
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "update-cache-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void OnlyEarlierDownloadFoldersInsideTheCacheAreRemoved()
    {
        var root = Path.Combine(_temp, "AlvoMex", "update");
        var stale = Folder(root, Guid.NewGuid().ToString("N"), "AlvoMexSetup.exe");
        var current = Folder(root, Guid.NewGuid().ToString("N"), "AlvoMexSetup.exe");
        // A folder not named like the download folders and a folder outside the cache must both
        // survive.
        var foreign = Folder(root, "notes", "keep.txt");
        var outside = Folder(_temp, "outside", "keep.txt");
        // A link inside the cache with a download-style name points outside it, and the cleanup
        // must not follow it.
        var linked = Link(outside, Path.Combine(root, Guid.NewGuid().ToString("N")));

        var warning = AlvoMexUpdateCacheCleanup.RemoveStaleFolders(root, current);

        Assert.False(Directory.Exists(stale));
        Assert.True(File.Exists(Path.Combine(current, "AlvoMexSetup.exe")));
        Assert.True(File.Exists(Path.Combine(foreign, "keep.txt")));
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
        // The kept link is reported in the returned warning with its full path.
        Assert.Equal("更新缓存中的链接已保留：" + linked, warning);
    }

    [Fact]
    public void ACacheReachedThroughALinkIsLeftAlone()
    {
        var elsewhere = Path.Combine(_temp, "elsewhere");
        var download = Folder(Path.Combine(elsewhere, "update"), Guid.NewGuid().ToString("N"), "AlvoMexSetup.exe");
        // The cache's parent directory is itself a link, so the root resolves somewhere other than
        // the path it names.
        var root = Path.Combine(Link(elsewhere, Path.Combine(_temp, "AlvoMex")), "update");

        var warning = AlvoMexUpdateCacheCleanup.RemoveStaleFolders(root, Path.Combine(root, "current"));

        Assert.True(File.Exists(Path.Combine(download, "AlvoMexSetup.exe")));
        // The warning names the linked parent, not the update folder.
        Assert.Equal("更新缓存目录不是受控目录：" + Path.Combine(_temp, "AlvoMex"), warning);
    }

    /// <summary>
    /// rm -rf removes the whole temp tree, links included, after each test.
    /// </summary>
    public void Dispose() => Process.Start("rm", $"-rf \"{_temp}\"")!.WaitForExit();

    private static string Folder(string parent, string name, string file)
    {
        var folder = Path.Combine(parent, name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, file), "x");
        return folder;
    }

    private static string Link(string target, string link)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        // Creates the link with ln -s after making its parent directory, since ln does not create
        // directories.
        Process.Start("ln", $"-s \"{target}\" \"{link}\"")!.WaitForExit();
        return link;
    }
}
