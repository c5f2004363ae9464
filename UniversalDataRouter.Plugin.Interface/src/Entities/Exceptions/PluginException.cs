/*
 * Exception that carries the name of the plugin that raised it. All three constructors record that
 * name, so they differ only in the message and the inner exception.
 */
using System;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.Plugin.Interface.Entities.Exceptions
{
    public class PluginException : Exception
    {
        public PluginException(IPlugin plugin)
        {
            PluginUniqueId = GetPluginUniqueId(plugin);
        }

        public PluginException(IPlugin plugin, string message) : base(message)
        {
            PluginUniqueId = GetPluginUniqueId(plugin);
        }

        public PluginException(IPlugin plugin, string message, Exception innerException) : base(message, innerException)
        {
            PluginUniqueId = GetPluginUniqueId(plugin);
        }

        public string PluginUniqueId { get; }

        /// <summary>
        /// A null plugin yields an empty id, but a plugin whose Name is null leaves the id null,
        /// unlike PluginProblem.
        /// </summary>
        private static string GetPluginUniqueId(IPlugin plugin)
        {
            if (plugin == null)
            {
                return string.Empty;
            }

            return plugin.Name;
        }
    }
}
