/*
 * Immutable problem record whose plugin id falls back to an empty string when the plugin or its
 * Name is null.
 */
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.Plugin.Interface.Entities.Problems
{
    public class PluginProblem : IPluginProblem
    {
        public PluginProblem(IPlugin plugin, string message)
        {
            PluginUniqueId = plugin?.Name ?? string.Empty;
            Message = message;
        }

        public string Message { get; }

        public string PluginUniqueId { get; }
    }
}
