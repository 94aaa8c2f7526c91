/*
 * Contract for a plugin module: an Id, plus a Register call that receives the registry.
 */
namespace SyvaRix.Modules
{
    internal interface IPluginModule
    {
        string Id { get; }

        void Register(PluginModuleRegistry registry);
    }
}
