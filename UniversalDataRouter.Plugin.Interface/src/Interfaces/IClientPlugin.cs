/*
 * Contract for plugins that hold a connection. Each step returns a bool and hands back any
 * problems through an out list. TransmissionProblems is a ConcurrentQueue, so problems can be
 * added and taken from different threads.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using UniversalDataRouter.Plugin.Interface.Entities;
using UniversalDataRouter.Plugin.Interface.Entities.Enums;

namespace UniversalDataRouter.Plugin.Interface.Interfaces
{
    public interface IClientPlugin : IPlugin
    {
        bool Initialize(string pluginSettings, out List<IPluginProblem> problems);

        bool Prepare(string pluginPreparations, out List<IPluginProblem> problems);

        bool Connect(out List<IPluginProblem> problems);

        bool Disconnect(out List<IPluginProblem> problems);

        bool ExecuteOnEvent(EventType eventType, EventDataModel eventData, out List<IPluginProblem> problems);

        bool IsConnected { get; }

        ConcurrentQueue<IPluginProblem> TransmissionProblems { get; }

        PreparationsModel CurrentPreparations { get; }
    }
}
