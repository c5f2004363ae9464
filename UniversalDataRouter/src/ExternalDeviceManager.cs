/*
 * Drives one external device through its plugin. Startup connects, forwards plugin problems and
 * identification as messages, and takes the channel list. StartDataAcquisition activates the
 * chosen channels and creates a fresh buffer. With a zero sample rate the plugin then pushes
 * readings through EnqueueMeasurementsCallback; otherwise a thread polls the plugin.
 * GetMeasurements drains the buffer, and Shutdown stops and joins any polling thread before
 * disconnecting.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

using log4net;

using UniversalDataRouter.Messages;
using UniversalDataRouter.Plugin.Interface.Entities.Data;
using UniversalDataRouter.Plugin.Interface.Entities.Exceptions;
using UniversalDataRouter.Plugin.Interface.Interfaces;

#endregion

namespace UniversalDataRouter
{
    internal class ExternalDeviceManager
    {
        #region Fields

        /// <summary>
        /// Floor on the polling interval: 100 samples per second would give 10 ms, which is raised
        /// to 50.
        /// </summary>
        private const int MIN_SLEEP_TIME = 50; // msecs
        /// <summary>
        /// Intervals of at least this length fetch one value per poll with GetMeasurement; shorter
        /// intervals fetch batches with GetMeasurements.
        /// </summary>
        private const int MIN_SINGLE_VALUE_SLEEP_TIME = 500; // msecs
        private const int MIN_CIRCULAR_BUFFER_CAPACITY = 100; // items

        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly string _deviceSettings;
        private readonly IConsumerPlugin _plugin;

        private IReadOnlyList<IPluginChannel> _channels = new List<IPluginChannel>();
        /// <summary>
        /// Set by the last StartDataAcquisition; zero means realtime mode, and StopDataAcquisition
        /// branches on it.
        /// </summary>
        private double _sampleRate;

        // Realtime measuerements as well as snapshot values will be enqueued on this data structure.
        private CircularBuffer<Measurement> _dataAcquisitionBuffer;
        /// <summary>
        /// Created only for a nonzero sample rate and kept after it ends, so Shutdown can join it.
        /// </summary>
        private Thread _dataAcquisitionThread;
        /// <summary>
        /// Created before the polling thread starts and disposed when the next start replaces it;
        /// cancelling it ends the loop.
        /// </summary>
        private CancellationTokenSource _dataAcquisitionCts;

        #endregion

        #region Constructors

        public ExternalDeviceManager(string deviceName, string deviceSettings, IConsumerPlugin plugin)
        {
            DeviceName = deviceName;
            _deviceSettings = deviceSettings;
            _plugin = plugin;
        }

        #endregion

        #region Properties

        public string DeviceName { get; }

        public IReadOnlyList<IPluginChannel> Channels => _channels;

        public bool IsDataAcquisitionRunning =>
            _dataAcquisitionThread != null && _dataAcquisitionBuffer != null && _dataAcquisitionThread.IsAlive ||
            IsRealtimeDataAcquisitionRunning;

        /// <summary>
        /// Reports 0 once acquisition stops, even if unread measurements remain.
        /// </summary>
        public int MeasurementsCount => IsDataAcquisitionRunning ? _dataAcquisitionBuffer.Count : 0;

        private bool IsRealtimeDataAcquisitionRunning => _plugin.IsRealtimeAcquisitionRunning && _dataAcquisitionBuffer != null;

        #endregion

        #region Public methods

        /// <summary>
        /// Returns an empty list when acquisition isn't running or count is zero or less; otherwise
        /// it dequeues exactly count items, and because Dequeue spins on an empty slot, asking for
        /// more than MeasurementsCount waits for producers.
        /// </summary>
        public IReadOnlyList<Measurement> GetMeasurements(int count)
        {
            var measurements = new List<Measurement>();
            
            if (IsDataAcquisitionRunning)
            {
                for (var i = 0; i < count; i++)
                {
                    measurements.Add(_dataAcquisitionBuffer.Dequeue());
                }
                
            }

            return measurements;
        }

        public void Startup()
        {
            try
            {
                // Connect to plugin.
                var connected = _plugin.Initialize(DeviceName, _deviceSettings, EnqueueMeasurementsCallback,
                    out var pluginProblems);
                foreach (var pluginProblem in pluginProblems)
                {
                    Messenger.Default.Send(new CommandServerMessage(DateTime.Now,
                        $"{pluginProblem.PluginUniqueId}: {pluginProblem.Message}"));
                }

                // Get plugin channels.
                _channels = _plugin.Channels;

                // The channel list was already taken above whether or not connecting succeeded;
                // only the identification message depends on it.
                var message = connected
                    ? $"Device {DeviceName} connected."
                    : $"Connect to device {DeviceName} failed!";
                Messenger.Default.Send(new CommandServerMessage(DateTime.Now, message));

                if (connected)
                {
                    Messenger.Default.Send(new CommandServerMessage(DateTime.Now,
                        $"Device {DeviceName} identification: {_plugin.DeviceIdentification}"));
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, not passed to the caller.
                _Log.Error("Failed to start external device manager", ex);
            }
        }

        public void Shutdown()
        {
            if (IsDataAcquisitionRunning)
            {
                StopDataAcquisition();
                // Waits for the thread's finally block to stop the plugin and deactivate channels
                // before Disconnect runs; realtime acquisition has no thread.
                _dataAcquisitionThread?.Join();
            }

            try
            {
                var disconnected = _plugin.Disconnect(out var pluginProblems);
                var message = disconnected
                    ? $"Device {DeviceName} disconnected."
                    : $"Disconnect from device {DeviceName} failed!";
                Messenger.Default.Send(new CommandServerMessage(DateTime.Now, message));
            }
            catch (Exception ex)
            {
                _Log.Error("Failed to stop external device manager", ex);
            }
        }

        /// <summary>
        /// channelNames must already be upper case, since only each channel's Name is upper-cased
        /// before Contains; unmatched names are ignored.
        /// </summary>
        public void StartDataAcquisition(List<string> channelNames, double sampleRate, double bufferCapacity)
        {
            _sampleRate = sampleRate;
            
            // Activate channels.
            foreach (var channel in _channels.Where(c => channelNames.Contains(c.Name.ToUpper())))
            {
                channel.IsActive = true;
            }

            // Calculate buffer capacity.
            var capacity = (int)(sampleRate * bufferCapacity);
            // The product is truncated and floored: 10 and 30 give 300, while 2 and 10 give 20,
            // raised to 100; a zero rate always gives 100.
            if (capacity < MIN_CIRCULAR_BUFFER_CAPACITY)
            {
                capacity = MIN_CIRCULAR_BUFFER_CAPACITY;
            }

            // Replaces any earlier buffer, discarding measurements not yet fetched.
            _dataAcquisitionBuffer = new CircularBuffer<Measurement>(capacity);

            // If no sample rate is set, the plugin returns measurements in realtime.
            if (_sampleRate == 0)
            {
                // Throws PluginException when IsRealtimeRunning is false; otherwise no thread is
                // created and readings arrive through the callback.
                if (!_plugin.IsRealtimeRunning)
                {
                    throw new PluginException(_plugin, "Plugin does not provide realtime measurements");
                }

                _plugin.Start(out var pluginProblems);
            }
            else
            {
                _dataAcquisitionCts?.Dispose();
                _dataAcquisitionCts = new CancellationTokenSource();
                _dataAcquisitionThread = new Thread(() =>
                {
                    // Calculate sleep time.
                    var sleepTime = (int) (1000 / sampleRate);
                    // The interval is 1000 / sampleRate ms, truncated: 4 gives 250 (batches), 3
                    // gives 333, and 2 gives 500 (single values).
                    if (sleepTime < MIN_SLEEP_TIME)
                    {
                        sleepTime = MIN_SLEEP_TIME;
                    }

                    // Singe value acquisition has to be done with GetMeasurement.
                    var singleValueAcquisition = sleepTime >= MIN_SINGLE_VALUE_SLEEP_TIME;

                    try
                    {
                        // Create and activate channels.
                        _plugin.Start(out var pluginProblems);

                        _Log.Info("Data acquisition started");

                        // Cancellation is checked once per iteration, after the plugin call and
                        // the sleep.
                        while (!_dataAcquisitionCts.IsCancellationRequested)
                        {
                            var measurements = singleValueAcquisition
                                ? new List<Measurement> {_plugin.GetMeasurement(_channels, _dataAcquisitionCts.Token)}
                                : _plugin.GetMeasurements(_channels, _dataAcquisitionCts.Token);

                            // Enqueue returns false when the buffer is full, so new readings are
                            // dropped rather than overwriting old ones.
                            EnqueueMeasurements(measurements);

                            // Sleep
                            Thread.Sleep(sleepTime);
                        }
                    }
                    catch (ThreadAbortException)
                    {
                    }
                    catch (Exception ex)
                    {
                        _Log.Error("Data acquisition failed", ex);
                    }
                    finally
                    {
                        // Deactivate channels.
                        _plugin.Stop(out var pluginProblems);
                        // Every channel is deactivated, not only the ones this run activated.
                        foreach (var channel in _channels)
                        {
                            channel.IsActive = false;
                        }

                        _Log.Info("Data acquisition stopped");
                    }
                });

                _dataAcquisitionThread.Start();
            }
        }

        /// <summary>
        /// In realtime mode this stops the plugin and deactivates channels directly. In sampled
        /// mode it only requests cancellation and returns at once; the thread does the cleanup, so
        /// callers must join it to wait, as Shutdown does.
        /// </summary>
        public void StopDataAcquisition()
        {
            if (_sampleRate == 0)
            {
                // Realtime measurements.
                if (_plugin.IsRealtimeRunning)
                {
                    _plugin.Stop(out var pluginProblems);
                }

                // Deactivate channels.
                foreach (var channel in _channels)
                {
                    channel.IsActive = false;
                }
            }
            else
            {
                _dataAcquisitionCts.Cancel();
            }
        }

        /// <summary>
        /// The plugin gets this callback in Startup; pushes are ignored unless realtime acquisition
        /// is running and a buffer exists.
        /// </summary>
        private void EnqueueMeasurementsCallback(IReadOnlyList<Measurement> measurements)
        {
            if (!IsRealtimeDataAcquisitionRunning)
            {
                return;
            }

            EnqueueMeasurements(measurements);
        }

        private void EnqueueMeasurements(IReadOnlyList<Measurement> measurements)
        {
            // Enqueue all measurements.
            foreach (var measurement in measurements)
            {
                _dataAcquisitionBuffer.Enqueue(measurement);
            }
        }

        #endregion
    }
}
