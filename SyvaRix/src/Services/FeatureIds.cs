/*
 * Holds the string keys that identify features: a kind prefix, then a dotted group and name. It
 * also has helpers that build the same style of key for modules and shortcuts.
 */
namespace SyvaRix.Services;

internal static class FeatureIds
{
    /// <summary>
    /// Each value is a const, so the compiler copies it into every place that uses it; code that
    /// refers to it must be rebuilt after the value changes.
    /// </summary>
    public const string FontReplace = "feature:efficiency.fontReplace";
    public const string ThemeReplace = "feature:efficiency.themeReplace";
    public const string SimilarSelect = "feature:efficiency.similarSelect";
    public const string Scale = "feature:efficiency.scale";
    public const string SwapObjects = "feature:efficiency.swapObjects";
    public const string SplitParagraphs = "feature:efficiency.splitParagraphs";
    public const string Visibility = "feature:efficiency.visibility";
    public const string UniformSize = "feature:efficiency.uniformSize";
    public const string CropExtra = "feature:efficiency.cropExtra";
    public const string Snapshot = "feature:efficiency.snapshot";
    public const string AnimationTimeline = "feature:efficiency.animationTimeline";
    public const string Dreamina = "feature:efficiency.dreamina";
    public const string ImageTextExtract = "feature:efficiency.imageTextExtract";
    public const string BackgroundRemoval = "feature:efficiency.backgroundRemoval";
    public const string ImageEffects = "feature:efficiency.imageEffects";
    public const string MaterialExpress = "feature:experiment.materialExpress";

    public const string AdaptiveTouchKeyboard = "feature:experimental.adaptiveTouchKeyboard";

    public const string ShortcutCustomization = "feature:shortcut.customization";
    public const string ShortcutSettings = "feature:shortcut.settings";

    /// <summary>
    /// Both helpers only prefix the id as given, with no trimming or validation. For example,
    /// Module("x") gives "module:x", and a null id yields just the prefix because concatenation
    /// treats null as empty.
    /// </summary>
    public static string Module(string moduleId) => "module:" + moduleId;
    public static string Shortcut(string shortcutId) => "shortcut:" + shortcutId;
}
