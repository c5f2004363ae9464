/*
 * Contract for acquisition plugins. The delegate is handed over in the extended Initialize and
 * lets the plugin push batches of measurements to its caller. GetMeasurement and GetMeasurements
 * instead pull data for the given channels and accept a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using UniversalDataRouter.Plugin.Interface.Entities.Data;

namespace UniversalDataRouter.Plugin.Interface.Interfaces
{
    public delegate void EnqueueMeasurementsCallback(IReadOnlyList<Measurement> measurements);

    public interface IConsumerPlugin : IClientPlugin, IPlugin
    {
        IReadOnlyList<IPluginChannel> Channels { get; }

        bool Initialize(string deviceName, string pluginSettings, EnqueueMeasurementsCallback callback, out List<IPluginProblem> problems);

        bool Start(out List<IPluginProblem> problems);

        bool Stop(out List<IPluginProblem> problems);

        Measurement GetMeasurement(IReadOnlyList<IPluginChannel> channels, CancellationToken cancellationToken);

        IReadOnlyList<Measurement> GetMeasurements(IReadOnlyList<IPluginChannel> channels, CancellationToken cancellationToken);

        bool IsRealtimeRunning { get; }

        bool IsRealtimeAcquisitionRunning { get; }

        string DeviceIdentification { get; }
    }
}
