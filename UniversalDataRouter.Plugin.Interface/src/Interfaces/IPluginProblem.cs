/*
 * Read-only problem record holding a message and the id of the plugin that reported it.
 */
namespace UniversalDataRouter.Plugin.Interface.Interfaces
{
    public interface IPluginProblem
    {
        string Message { get; }

        string PluginUniqueId { get; }
    }
}
