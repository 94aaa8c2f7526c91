// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2Environment: the user-data folder the pages live under.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string userDataFolder)
    {
        UserDataFolder = userDataFolder;
    }

    public string UserDataFolder { get; }

    /// <summary>
    /// This stub ignores browserExecutableFolder; the real environment looks for the WebView2
    /// runtime in that folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        var folder = string.IsNullOrWhiteSpace(userDataFolder)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppDomain.CurrentDomain.FriendlyName + ".WebView2")
            : userDataFolder!;
        Directory.CreateDirectory(folder);
        return Task.FromResult(new CoreWebView2Environment(folder));
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;

    public bool AreDevToolsEnabled { get; set; } = true;

    public bool IsZoomControlEnabled { get; set; } = true;

    public bool IsPinchZoomEnabled { get; set; } = true;

    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}
