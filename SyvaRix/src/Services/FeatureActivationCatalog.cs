/*
 * Holds a fixed list of activation ids, each paired with the scope in which it is active, and
 * looks up scopes by id ignoring case. Ids not in the list fall back to the PowerPoint workspace
 * scope.
 */
namespace SyvaRix.Services;

internal sealed record FeatureActivationDefinition(
    string Id,
    FeatureActivationScope Scope);

internal static class FeatureActivationCatalog
{
    public const string PptPanel = "ppt.panel";
    public const string PptFeatureWindows = "ppt.featureWindows";
    public const string ShortcutLayer = "ppt.shortcuts";
    public const string ShortcutRecorder = "plugin.shortcutRecorder";
    public const string RadialPanel = "ppt.radialPanel";

    public static IReadOnlyList<FeatureActivationDefinition> Definitions { get; } = Array.AsReadOnly<FeatureActivationDefinition>(
    [
        new(PptPanel, FeatureActivationScope.PowerPointWorkspace),
        new(PptFeatureWindows, FeatureActivationScope.PowerPointWorkspace),
        new(ShortcutLayer, FeatureActivationScope.PowerPointApplication),
        new(ShortcutRecorder, FeatureActivationScope.PluginWindow),
        new(RadialPanel, FeatureActivationScope.PowerPointWorkspace)
    ]);

    /// <summary>
    /// Built from Definitions during static initialization, so it must stay declared after
    /// Definitions. A duplicate id in the list would make ToDictionary throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FeatureActivationDefinition> ById =
        Definitions.ToDictionary(definition => definition.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unknown ids, including differently cased known ids only when they don't match, fall back to
    /// PowerPointWorkspace rather than failing.
    /// </summary>
    public static FeatureActivationScope ScopeFor(string featureId) =>
        ById.TryGetValue(featureId, out var definition)
            ? definition.Scope
            : FeatureActivationScope.PowerPointWorkspace;
}
