/*
 * Decides whether a feature or an activation scope is live by combining four foreground checks
 * that the caller supplies. A feature id is first turned into a scope by
 * FeatureActivationCatalog.ScopeFor. IsActive then calls only the delegates that scope needs. The
 * delegates run on every query, so each answer reflects the window state at that moment.
 */
using System;

namespace SyvaRix.Services;

internal sealed class FeatureActivationService
{
    private readonly Func<bool> _isPowerPointForeground;
    private readonly Func<bool> _hasUsablePowerPointOwner;
    private readonly Func<bool> _isPluginToolWindowForeground;
    private readonly Func<bool> _isAnyPluginWindowForeground;

    public FeatureActivationService(
        Func<bool> isPowerPointForeground,
        Func<bool> hasUsablePowerPointOwner,
        Func<bool> isPluginToolWindowForeground,
        Func<bool> isAnyPluginWindowForeground)
    {
        _isPowerPointForeground = isPowerPointForeground ?? throw new ArgumentNullException(nameof(isPowerPointForeground));
        _hasUsablePowerPointOwner = hasUsablePowerPointOwner ?? throw new ArgumentNullException(nameof(hasUsablePowerPointOwner));
        _isPluginToolWindowForeground = isPluginToolWindowForeground ?? throw new ArgumentNullException(nameof(isPluginToolWindowForeground));
        _isAnyPluginWindowForeground = isAnyPluginWindowForeground ?? throw new ArgumentNullException(nameof(isAnyPluginWindowForeground));
    }

    public bool IsFeatureActive(string featureId) =>
        IsActive(FeatureActivationCatalog.ScopeFor(featureId));

    /// <summary>
    /// PowerPointWorkspace also counts as active while a plugin tool window is in front, but only
    /// when a usable PowerPoint owner exists. Any unlisted scope is inactive.
    /// </summary>
    public bool IsActive(FeatureActivationScope scope) => scope switch
    {
        FeatureActivationScope.PluginWindow => _isAnyPluginWindowForeground(),
        FeatureActivationScope.PowerPointApplication => _isPowerPointForeground(),
        FeatureActivationScope.PowerPointWorkspace =>
            _isPowerPointForeground() || (_hasUsablePowerPointOwner() && _isPluginToolWindowForeground()),
        _ => false
    };
}
