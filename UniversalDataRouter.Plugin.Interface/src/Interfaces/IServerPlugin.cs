/*
 * Contract for server plugins with an Initialize, Start and Stop lifecycle, each reporting
 * problems through an out list.
 */
using System.Collections.Generic;

namespace UniversalDataRouter.Plugin.Interface.Interfaces
{
    public interface IServerPlugin : IPlugin
    {
        bool Initialize(string pluginSettings, out List<IPluginProblem> problems);

        bool Start(out List<IPluginProblem> problems);

        bool Stop(out List<IPluginProblem> problems);
    }
}
