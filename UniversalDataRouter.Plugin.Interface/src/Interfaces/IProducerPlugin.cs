/*
 * Contract for publishing plugins. It has overloads for sample lists with statistics, int-keyed
 * sample lists, and single int-keyed sample or timestamp arrays, and each reports problems through
 * an out list.
 */
using System.Collections.Generic;

namespace UniversalDataRouter.Plugin.Interface.Interfaces
{
    public interface IProducerPlugin : IClientPlugin, IPlugin
    {
        bool PublishChannels(List<double[]> channelSamples, List<double[]> channelStatistics, out List<IPluginProblem> problems);

        bool PublishChannels(List<KeyValuePair<int, double[]>> channelSamples, out List<IPluginProblem> problems);

        bool PublishSamples(KeyValuePair<int, double[]> samples, out List<IPluginProblem> problems);

        bool PublishTimestamps(KeyValuePair<int, double[]> timestamps, out List<IPluginProblem> problems);
    }
}
