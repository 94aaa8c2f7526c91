namespace SyvaRix.Session;

/// <summary>
/// WebView2 paints its first frame white unless the process sets a default background colour
/// before any environment is created; the shell's surfaces are rounded and partly transparent.
/// </summary>
internal static class WebViewFirstFrameTransparencyPolicy
{
    internal const string DefaultBackgroundVariable = "WEBVIEW2_DEFAULT_BACKGROUND_COLOR";

    public static void Apply()
    {
        Environment.SetEnvironmentVariable(DefaultBackgroundVariable, "0");
    }
}
