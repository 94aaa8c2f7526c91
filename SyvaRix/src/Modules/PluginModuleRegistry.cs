using SyvaRix.Services;

namespace SyvaRix.Modules
{
    /// <summary>
    /// A UI action picked in a panel or on the radial; RightButton is set for a right click.
    /// </summary>
    internal sealed record UiActionRequest(string Action, bool CtrlKey, bool RightButton);

    /// <summary>
    /// The UI actions the registered modules handle, by action id. Each action is a route of the feature
    /// access service: it is checked before its handler runs (a refusal goes to the status line) and its
    /// use is recorded after.
    /// </summary>
    internal sealed class PluginModuleRegistry
    {
        private readonly Dictionary<string, (FeatureRouteDescriptor Route, Action<UiActionRequest> Handler)> _uiActions = new(StringComparer.OrdinalIgnoreCase);
        private readonly FeatureAccessService _access;
        private readonly Action<string> _reportRefusal;

        public PluginModuleRegistry(IEnumerable<IPluginModule> modules, FeatureAccessService access, Action<string> reportRefusal)
        {
            _access = access;
            _reportRefusal = reportRefusal;
            foreach (var module in modules)
            {
                module.Register(this);
            }
        }

        public void MapUiAction(string moduleId, string action, FeatureRouteOptions options, Action<UiActionRequest> handler)
        {
            var route = new FeatureRouteDescriptor(
                moduleId,
                FeatureRouteKind.UiAction,
                action,
                options.FeatureId,
                options.DisplayName,
                options.AccessControlled,
                options.TrackUsage,
                options.DeveloperOnly,
                options.Maturity,
                options.RequiredCapabilities,
                options.HostDeclarationPresent);
            _access.RegisterRoute(route);
            _uiActions[action] = (route, handler);
        }

        public bool TryHandleUiAction(UiActionRequest request)
        {
            if (!_uiActions.TryGetValue(request.Action ?? string.Empty, out var entry))
            {
                return false;
            }
            var decision = _access.CanExecute(entry.Route);
            if (!decision.Allowed)
            {
                _reportRefusal(decision.Message);
                return false;
            }
            entry.Handler(request);
            _access.RecordExecution(entry.Route);
            return true;
        }
    }
}
