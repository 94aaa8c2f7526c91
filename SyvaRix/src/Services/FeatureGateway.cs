/*
 * Defines the immutable records that describe how a presentation feature is routed, and the result
 * of checking access to it. FeatureRouteOptions factories pick access, usage-tracking and
 * developer-only flags for a kind of route. The catalog-backed factories copy maturity and
 * required host capabilities from PresentationFeatureCatalog. FeatureRouteDescriptor holds the
 * same fields plus a module id, route kind and route key. FeatureAccessDecision echoes a
 * descriptor's id and display name with an allow or deny outcome.
 */
using AlvoMex.Presentation;

namespace SyvaRix.Services;

internal sealed record FeatureRouteOptions(
    string? FeatureId = null,
    string? DisplayName = null,
    bool AccessControlled = true,
    bool TrackUsage = true,
    bool DeveloperOnly = false,
    PresentationFeatureMaturity Maturity = PresentationFeatureMaturity.Production,
    PresentationHostCapabilities RequiredCapabilities = PresentationHostCapabilities.None,
    bool HostDeclarationPresent = false)
{
    /// <summary>
    /// No feature id or catalog lookup; the route counts as host-declared, is Production, and is
    /// neither access-controlled nor tracked.
    /// </summary>
    public static FeatureRouteOptions System(string? displayName = null) =>
        new(DisplayName: displayName, AccessControlled: false, TrackUsage: false, Maturity: PresentationFeatureMaturity.Production, HostDeclarationPresent: true);

    /// <summary>
    /// Experimental and developer-only, needing ApplicationEvents unless the caller passes other
    /// capabilities.
    /// </summary>
    public static FeatureRouteOptions DeveloperSystem(string? displayName = null, PresentationHostCapabilities requiredCapabilities = PresentationHostCapabilities.ApplicationEvents) =>
        new(DisplayName: displayName, AccessControlled: false, TrackUsage: false, DeveloperOnly: true, Maturity: PresentationFeatureMaturity.Experimental, RequiredCapabilities: requiredCapabilities, HostDeclarationPresent: true);

    /// <summary>
    /// Unlike DeveloperFeature, keeps the catalog maturity unchanged and skips access control and
    /// tracking.
    /// </summary>
    public static FeatureRouteOptions LabsSystem(string featureId, string displayName) =>
        FromCatalog(featureId, displayName, accessControlled: false, trackUsage: false, developerOnly: true, forceExperimental: false);

    public static FeatureRouteOptions Feature(string featureId, string displayName, bool trackUsage = true) =>
        FromCatalog(featureId, displayName, accessControlled: true, trackUsage: trackUsage, developerOnly: false, forceExperimental: false);

    public static FeatureRouteOptions DeveloperFeature(string featureId, string displayName, bool trackUsage = true) =>
        FromCatalog(featureId, displayName, accessControlled: true, trackUsage: trackUsage, developerOnly: true, forceExperimental: true);

    public static FeatureRouteOptions Interaction(string featureId, string displayName) =>
        FromCatalog(featureId, displayName, accessControlled: false, trackUsage: false, developerOnly: false, forceExperimental: false);

    private static FeatureRouteOptions FromCatalog(
        string featureId,
        string displayName,
        bool accessControlled,
        bool trackUsage,
        bool developerOnly,
        bool forceExperimental)
    {
        // An id missing from the catalog still yields options with the caller's flags, but
        // Production maturity, no capabilities and HostDeclarationPresent false.
        if (!PresentationFeatureCatalog.TryGet(featureId, out var declaration))
        {
            return new FeatureRouteOptions(featureId, displayName, accessControlled, trackUsage, developerOnly, PresentationFeatureMaturity.Production, PresentationHostCapabilities.None, false);
        }

        // With forceExperimental set, a Production or other catalog maturity becomes Experimental,
        // but TestOnly stays TestOnly.
        var maturity = forceExperimental && declaration.Maturity != PresentationFeatureMaturity.TestOnly
            ? PresentationFeatureMaturity.Experimental
            : declaration.Maturity;
        return new FeatureRouteOptions(featureId, displayName, accessControlled, trackUsage, developerOnly, maturity, declaration.RequiredCapabilities, true);
    }
}

internal sealed record FeatureRouteDescriptor(
    string ModuleId,
    FeatureRouteKind Kind,
    string RouteKey,
    string? FeatureId,
    string? DisplayName,
    bool AccessControlled,
    bool TrackUsage,
    bool DeveloperOnly,
    PresentationFeatureMaturity Maturity = PresentationFeatureMaturity.Production,
    PresentationHostCapabilities RequiredCapabilities = PresentationHostCapabilities.None,
    bool HostDeclarationPresent = false);

/// <summary>
/// Allow always carries an empty message; Deny carries the caller's text, so only denials explain
/// themselves.
/// </summary>
internal sealed record FeatureAccessDecision(
    bool Allowed,
    string? FeatureId,
    string? DisplayName,
    string Message)
{
    public static FeatureAccessDecision Allow(FeatureRouteDescriptor descriptor) =>
        new(true, descriptor.FeatureId, descriptor.DisplayName, string.Empty);

    public static FeatureAccessDecision Deny(FeatureRouteDescriptor descriptor, string message) =>
        new(false, descriptor.FeatureId, descriptor.DisplayName, message);
}
