/*
 * A plugin problem that also carries the causing exception. JsonIgnore keeps the exception out of
 * serialized output, leaving only the message and the plugin id.
 */
using System;
using Newtonsoft.Json;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.Plugin.Interface.Entities.Problems
{
    public class PluginFatalProblem : PluginProblem
    {
        public PluginFatalProblem(IPlugin plugin, string message, Exception exception) : base(plugin, message)
        {
            Exception = exception;
        }

        [JsonIgnore]
        public Exception Exception { get; }
    }
}
