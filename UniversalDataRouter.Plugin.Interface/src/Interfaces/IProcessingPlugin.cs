/*
 * Contract for processing plugins: initialized with a sampling rate, then fed new sample arrays,
 * and returning an untyped result object.
 */
using System.Collections.Generic;

namespace UniversalDataRouter.Plugin.Interface.Interfaces
{
    public interface IProcessingPlugin : IPlugin
    {
        bool Initialize(double samplingRate, string pluginSettings, out List<IPluginProblem> problems);

        object ProcessChannel(double[] newSamples, bool hasToProvideResult, out List<IPluginProblem> problems);
    }
}
