/*
 * Holds the product's fixed names, version string, release-channel labels and update endpoints as
 * compile-time constants. The three titles are built from DisplayName at compile time, so changing
 * it changes them too. VersionText is a property that puts a label prefix before Version each time
 * it is read, and the login form shows it in its footer.
 */
namespace SyvaRix.Models;

public static class ProductInfo
{
    public const string DisplayName = "演示云帆";
    public const string Version = "26.1003.1-bralefen-beta";
    public const string Channel = "测试版";
    public const string UpdateChannel = "beta";
    public const string UpdateInstallMode = "verified-installer";
    public const string WebsiteUrl = "https://updates.example/bralefen";
    public const string InstallerDownloadUrl = "https://updates.example/downloads/AlvoMexSetup.exe";
    public const string UpdateManifestUrl = "https://updates.example/downloads/AlvoMexVersion.json";
    public const string PluginTitle = DisplayName + " PPT 插件";
    public const string PreviewTitle = DisplayName + " PPT 插件预览";
    public const string ShortcutPresetName = DisplayName + " PPT 操作";
    public static string VersionText => "版本：" + Version;
}
