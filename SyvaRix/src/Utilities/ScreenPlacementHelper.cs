/*
 * Computes how large a window designed at a fixed size should be on a given screen and DPI, and
 * how far its content should be scaled. Resolve converts the design size to physical pixels,
 * shrinks it to fit the available area minus a margin and within optional screen-share limits, and
 * never enlarges it beyond the DPI-scaled size. SoftUiPalette forwards colour names to the shared
 * palette, and WebViewScalePolicy turns the fit factor into a zoom clamped between a minimum and
 * 1.
 */
using AlvoMex.Shared;

namespace SyvaRix.Utilities;

/// <summary>
/// FitScale is the shrink factor alone and never exceeds 1; NativeScale is that factor times the
/// DPI scale and gives the final pixel size.
/// </summary>
internal readonly record struct ResponsiveWindowSize(
    int Width,
    int Height,
    double FitScale,
    double NativeScale);

internal static class ResponsiveWindowSizing
{
    public static ResponsiveWindowSize Resolve(
        int designWidth,
        int designHeight,
        int availableScreenWidth,
        int availableScreenHeight,
        double dpiScale,
        double screenMargin,
        double maxScreenWidthShare = 1,
        double maxScreenHeightShare = 1,
        double minimumFitScale = 0.10)
    {
        if (designWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(designWidth));
        }

        if (designHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(designHeight));
        }

        // A non-finite or non-positive DPI scale falls back to 1; a non-finite margin becomes 0
        // and a negative one is raised to 0.
        dpiScale = double.IsFinite(dpiScale) && dpiScale > 0 ? dpiScale : 1;
        screenMargin = double.IsFinite(screenMargin) ? Math.Max(0, screenMargin) : 0;
        maxScreenWidthShare = NormalizeShare(maxScreenWidthShare);
        maxScreenHeightShare = NormalizeShare(maxScreenHeightShare);
        minimumFitScale = double.IsFinite(minimumFitScale)
            ? Math.Clamp(minimumFitScale, 0.01, 1)
            : 0.10;

        var screenWidth = Math.Max(1, availableScreenWidth);
        var screenHeight = Math.Max(1, availableScreenHeight);
        var nativeWidth = designWidth * dpiScale;
        var nativeHeight = designHeight * dpiScale;
        var nativeMargin = screenMargin * dpiScale;
        // This ratio compares the native size with the screen minus the scaled margin, leaving at
        // least 1 pixel.
        var availableMarginRatio = Math.Min(
            Math.Max(1, screenWidth - nativeMargin) / nativeWidth,
            Math.Max(1, screenHeight - nativeMargin) / nativeHeight);
        var preferredWorkAreaRatio = Math.Min(
            screenWidth * maxScreenWidthShare / nativeWidth,
            screenHeight * maxScreenHeightShare / nativeHeight);
        // Example: design 1000x800, DPI scale 1.5, screen 1280x1000, margin 40, shares 1. Native
        // size is 1500x1200 with margin 60; the margin ratio is min(1220/1500, 940/1200) = 0.783
        // and the share ratio is 0.833, so fitScale is 0.783, nativeScale is 1.175 and the size is
        // 1175x940.
        var idealFitScale = Math.Min(1, Math.Min(availableMarginRatio, preferredWorkAreaRatio));
        var fitScale = Math.Max(minimumFitScale, idealFitScale);
        // The minimum fit scale is a floor only while the margin-reduced area allows it; this last
        // min lets the margin ratio win, so the window can shrink below the minimum rather than
        // exceed the screen.
        fitScale = Math.Min(fitScale, availableMarginRatio);
        var nativeScale = dpiScale * fitScale;

        return new ResponsiveWindowSize(
            Math.Max(1, (int)Math.Round(designWidth * nativeScale)),
            Math.Max(1, (int)Math.Round(designHeight * nativeScale)),
            fitScale,
            nativeScale);
    }

    /// <summary>
    /// Shares are clamped into 0.01..1, and non-finite values mean the whole screen.
    /// </summary>
    private static double NormalizeShare(double value) =>
        !double.IsFinite(value) ? 1 : Math.Clamp(value, 0.01, 1);
}

internal static class SoftUiPalette
{
    public static Color Background => BraleFenPalette.Canvas;
    public static Color BackgroundAlt => BraleFenPalette.SurfaceSubtle;
    public static Color Mist => BraleFenPalette.SurfaceSubtle;
    public static Color Surface => BraleFenPalette.Surface;
    public static Color Line => BraleFenPalette.Border;
    public static Color Ink => BraleFenPalette.Ink;
    public static Color Muted => BraleFenPalette.InkSecondary;
    public static Color Brand => BraleFenPalette.Brand;
    public static Color BrandDeep => BraleFenPalette.BrandHover;
    public static Color BrandSoft => BraleFenPalette.BrandSoft;
    public static Color BrandFog => BraleFenPalette.BrandFog;
    public static Color Yellow => BraleFenPalette.WarningSoft;
    public static Color Blue => BraleFenPalette.BrandSoft;
    public static Color Green => BraleFenPalette.SuccessSoft;
    public static Color Danger => BraleFenPalette.Danger;
    public static Color Shadow => BraleFenPalette.ShadowPanel;
}

internal static class WebViewScalePolicy
{
    /// <summary>
    /// A non-finite fit scale gives full zoom. minimumZoom must not exceed 1, or Math.Clamp throws
    /// ArgumentException.
    /// </summary>
    public static double ForDpiScaledWindow(double fitScale, double minimumZoom) =>
        double.IsFinite(fitScale)
            ? Math.Clamp(fitScale, minimumZoom, 1)
            : 1;
}
