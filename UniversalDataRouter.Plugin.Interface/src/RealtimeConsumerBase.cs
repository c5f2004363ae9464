/*
 * Builds a table from mapping keys to platform channels out of the device settings, and runs a
 * derived class's read method in a loop on a background thread. The derived class sets _settings
 * first and then calls CreateChannelMapping, which numbers the channels and adds each one through
 * AddMappedChannel. StartRealtimeReceiver then starts the thread, which calls
 * ReadRealtimeDataMeasurements over and over until its token is cancelled or an exception ends it.
 * StopRealtimeReceiver cancels, aborts and joins that thread. RemoveInactiveMeasurement pairs the
 * position of each channel in the table with the position of each value in a measurement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using UniversalDataRouter.Plugin.Interface.Entities;
using UniversalDataRouter.Plugin.Interface.Entities.Data;
using UniversalDataRouter.Plugin.Interface.Entities.Enums;
using UniversalDataRouter.Plugin.Interface.Entities.Problems;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.Plugin.Interface
{
    /// <summary>
    /// Support class that can be inherited by client plugins that receive "realtime" data from an external device
    /// </summary>
    /// <typeparam name="TSettings"></typeparam>
    /// <typeparam name="TChannelMapping"></typeparam>
    public abstract class RealtimeConsumerBase<TSettings, TChannelMapping> where TSettings : ExternalDeviceChannelSettingsModel<TChannelMapping> where TChannelMapping : ChannelMappingModel
    {
        /// <summary>
        /// The logger
        /// </summary>
        protected ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Device identification string for logging
        /// </summary>
        public string DeviceIdentification { get; } = string.Empty;
        /// <summary>
        /// The settings
        /// </summary>
        protected TSettings _settings;
        /// <summary>
        /// Dictionary that contains the mapping of platform channel identifiers to <see cref="IPluginChannel"/>s.
        /// </summary>
        protected readonly Dictionary<string, IPluginChannel> _channelMapping = new Dictionary<string, IPluginChannel>();
        /// <summary>
        /// Called when ReceiveData is successfully executed and measurements are made available for the router. This is the main function of the external device client plugin.
        ///  Client plugins derived from this class must depend on a call of <see cref="StartRealtimeReceiver"/> to enter this function. 
        /// </summary>
        /// <param name="cancellationToken">Cancell this function by calling <see cref="CancellationTokenSource.Cancel()"/></param>
        protected abstract void ReadRealtimeDataMeasurements(CancellationToken cancellationToken);

        /// <summary>
        /// The realtime thread for reading blocks contuniously in the background
        /// </summary>
        private Thread _realtimeThread;
        /// <summary>
        /// CancellationTokenSource for the realtime thread
        /// </summary>
        private CancellationTokenSource _realtimeCts;

        /// <summary>
        /// Gets the IReadOnlyList of IPluginChannels
        /// </summary>
        public IReadOnlyList<IPluginChannel> Channels => _channelMapping.Values.ToList();

        /// <summary>
        /// Gets a value indicating whether the realtime thread is alive
        /// </summary>
        public bool IsRealtimeRunning => _realtimeThread != null && _realtimeThread.IsAlive;

        /// <summary>
        /// Creates the channel mapping for the external device client plugin channels
        /// </summary>
        /// <param name="deviceName">Name of the device.</param>
        /// <param name="startIndex">The start index</param>
        protected void CreateChannelMapping(string deviceName, int startIndex = 0)
        {
            // Ids are given one after another in settings order, starting at startIndex:
            // startIndex 10 with three channels gives ids 10, 11 and 12. _settings and its
            // Channels list must be set before this is called.
            var i = startIndex;
            foreach (var channel in _settings.Channels)
            {
                AddMappedChannel(channel.MappingKey, deviceName, channel.Name, channel.Unit, i++);
            }
        }

        /// <summary>
        /// Adds a mapped channel to the dictionary <see cref="_channelMapping"/> that contains the mapping of platform channel identifiers to <see cref="IPluginChannel"/>s.
        /// </summary>
        /// <param name="key">Mapping key</param>
        /// <param name="deviceName">Name of the device.</param>
        /// <param name="channelName">Name of the channel.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="id">The channel identifier.</param>
        protected void AddMappedChannel(string key, string deviceName, string channelName, string unit, int id)
        {
            // With AddIdentifierToChannelName set, device "Dev1" and channel "Temp" give the name
            // "Dev1_Temp". Options must not be null. Every channel starts inactive, so
            // RemoveInactiveMeasurement drops all of its values until something sets IsActive.
            var chl = new Entities.Data.Channel
            {
                Name = _settings.Options.AddIdentifierToChannelName ? $"{deviceName}_{channelName}" : channelName,
                Unit = unit,
                DataType = DataType.Double,
                Id = id,
                IsActive = false,
            };

            _log.Info($"Channel: Key: {key}, Name: {chl.Name}, Unit: { chl.Unit}, Id: { chl.Id}");
            // Dictionary.Add throws on a duplicate or null key. Two settings channels with the
            // same MappingKey therefore stop CreateChannelMapping part way, and the channels added
            // before that point stay in the table.
            _channelMapping.Add(key, chl);
        }

        /// <summary>
        /// Starts the realtime thread to call the ReadRealtimeDataMeasurements function.
        /// </summary>
        /// <param name="connectionEndpoint">Needed to generate error messages for the log</param>
        /// <param name="problems">The overall list of problems</param>
        /// <param name="plugin">The plugin</param>
        /// <returns></returns>
        protected bool StartRealtimeReceiver(string connectionEndpoint, List<IPluginProblem> problems, IPlugin plugin)
        {
            try
            {
                // The token source is created before the thread starts, so a stop right after this
                // call cancels it. The previous run's source is disposed here rather than by its
                // thread, so a stop after the loop has ended can still cancel it.
                _realtimeCts?.Dispose();
                _realtimeCts = new CancellationTokenSource();
                _realtimeThread = new Thread(() =>
                {
                    try
                    {
                        _log.Info("Reading realtime measurement blocks started");

                        // The loop ends only through cancellation or an exception. Each call to
                        // the derived method should return once the token is cancelled, because
                        // the loop checks the token only between calls.
                        while (!_realtimeCts.IsCancellationRequested)
                        {
                            ReadRealtimeDataMeasurements(_realtimeCts.Token);
                        }
                    }
                    catch (ThreadAbortException tae)
                    {
                        // StopRealtimeReceiver triggers this exception with Abort. On .NET
                        // Framework the runtime raises it again at the end of this catch block,
                        // but the finally block below still runs.
                        _log.Error("Reading realtime measurement blocks aborted", tae);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Reading realtime measurement blocks failed", ex);
                    }
                    finally
                    {
                        _log.Info("Reading realtime measurement blocks stopped");
                    }
                }) { IsBackground = true };

                // The method returns true as soon as the thread has started. Failures inside the
                // read loop are only logged and are never added to problems.
                _realtimeThread.Start();
            }
            catch (Exception ex)
            {
                var problem = $"Starting realtime thread for \"{connectionEndpoint}\" failed";
                _log.Error(problem, ex);
                problems.Add(new PluginFatalProblem(plugin, problem, ex));

                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops the realtime thread
        /// </summary>
        /// <param name="connectionEndpoint">Needed to generate error messages for the log</param>
        /// <param name="problems">The overall list of problems</param>
        /// <param name="plugin">The plugin</param>
        /// <returns></returns>
        protected bool StopRealtimeReceiver(string connectionEndpoint, List<IPluginProblem> problems, IPlugin plugin)
        {
            try
            {
                // Cancel comes first and marks the loop as done. Abort then interrupts even a read
                // that ignores the token, and Join blocks with no timeout until the finally block
                // has run. If the receiver was never started, all three calls are skipped and the
                // method returns true.
                _realtimeCts?.Cancel();
                _realtimeThread?.Abort();
                _realtimeThread?.Join();
            }
            catch (Exception ex)
            {
                var problem = $"Stopping realtime thread for \"{connectionEndpoint}\" failed";
                _log.Error(problem, ex);
                problems.Add(new PluginFatalProblem(plugin, problem, ex));

                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the mapped channel by channel identifier.
        /// </summary>
        /// <param name="mappingKey">The mapping key.</param>
        /// <returns></returns>
        protected IPluginChannel GetMappedChannel(string mappingKey)
        {
            // An unknown key gives null. A null key makes TryGetValue throw.
            if (_channelMapping.TryGetValue(mappingKey, out var mappedChannel)) return mappedChannel;
            return null;
        }

        /// <summary>
        /// Removes inactive measurement
        /// </summary>
        /// <param name="measurement">The measurement.</param>
        /// <returns></returns>
        protected Measurement RemoveInactiveMeasurement(Measurement measurement)
        {
            // Channel i is paired with measurement.ChannelValues[i], so values must come in the
            // same order the channels were mapped, and there must be at least as many values as
            // channels. Example: channels 0 and 2 active with values [1.5, 2.0, 3.5] give a new
            // measurement [1.5, 3.5] that has the same timestamp.
            var channels = _channelMapping.Values.ToList();
            var newMeas = new Measurement(channels.Count(c => c.IsActive));

            var j = 0;
            newMeas.Timestamp = measurement.Timestamp;
            for (var i = 0; i < channels.Count; i++)
            {
                if (!channels[i].IsActive) continue;
                newMeas.ChannelValues[j] = measurement.ChannelValues[i];
                j++;
            }

            return newMeas;
        }
    }
}
