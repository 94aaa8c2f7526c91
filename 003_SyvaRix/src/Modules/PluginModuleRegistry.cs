namespace SyvaRix.Modules
{
    /// <summary>
    /// A UI action picked in a panel or on the radial; RightButton is set for a right click.
    /// </summary>
    internal sealed record UiActionRequest(string Action, bool CtrlKey, bool RightButton);

    /// <summary>
    /// The UI actions the registered modules handle, by action id.
    /// </summary>
    internal sealed class PluginModuleRegistry
    {
        private readonly Dictionary<string, Action<UiActionRequest>> _uiActions = new(StringComparer.OrdinalIgnoreCase);

        public PluginModuleRegistry(IEnumerable<IPluginModule> modules)
        {
            foreach (var module in modules)
            {
                module.Register(this);
            }
        }

        public void MapUiAction(string action, Action<UiActionRequest> handler) => _uiActions[action] = handler;

        public bool TryHandleUiAction(UiActionRequest request)
        {
            if (!_uiActions.TryGetValue(request.Action ?? string.Empty, out var handler))
            {
                return false;
            }
            handler(request);
            return true;
        }
    }
}
