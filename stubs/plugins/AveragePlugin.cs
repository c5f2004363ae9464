/*
 * Stand-in for a processing plugin for channel calculations: AVERAGE gives the mean of the samples
 * it was given since its last result when it has to provide a result, and 0 otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.StubPlugins
{
    public class AveragePlugin : IProcessingPlugin
    {
        private double _sum;
        private int _count;

        public string Name => "AVERAGE";

        public string Description => "Mean of the samples since the last result (stand-in for a processing plugin)";

        public IPluginInfo Info { get; } = new StubPluginInfo(new Dictionary<string, int>());

        public bool Initialize(double samplingRate, string pluginSettings, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            _sum = 0;
            _count = 0;
            return true;
        }

        public object ProcessChannel(double[] newSamples, bool hasToProvideResult, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            _sum += newSamples.Sum();
            _count += newSamples.Length;
            if (!hasToProvideResult)
            {
                return 0.0;
            }

            var result = _count == 0 ? 0.0 : _sum / _count;
            _sum = 0;
            _count = 0;
            return result;
        }
    }
}
