/*
 * Names the kinds of route a feature can take, and the scope it is activated in.
 */
using System.Text.Json;
using SyvaRix.Session;

namespace SyvaRix.Services
{
    internal enum FeatureRouteKind
    {
        UiAction,
        UiMessage,
        ShortcutCommand
    }

    internal enum FeatureActivationScope
    {
        PluginWindow,
        PowerPointApplication,
        PowerPointWorkspace
    }
}
