/*
 * Stand-in for an external device plugin: a consumer that listens on a TCP port for a device
 * sending lines of comma-separated values, one value per configured channel, in channel order.
 * Initialize maps the channels, starts the listener and the realtime receiver. While acquisition
 * runs (Start to Stop), each line becomes a measurement stamped with the time it arrived. With a
 * sample rate of 0 in the DaqSettings it is pushed, without its inactive channels, to the callback;
 * otherwise it is kept for polling: GetMeasurement gives the newest line and GetMeasurements the
 * lines since its last call. Disconnect stops the receiver and the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using UniversalDataRouter.Plugin.Interface;
using UniversalDataRouter.Plugin.Interface.Entities;
using UniversalDataRouter.Plugin.Interface.Entities.Data;
using UniversalDataRouter.Plugin.Interface.Entities.Enums;
using UniversalDataRouter.Plugin.Interface.Entities.Problems;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.StubPlugins
{
    public class LineDeviceChannelModel : ChannelMappingModel
    {
        public override string MappingKey => Name;
    }

    public class LineDeviceSettingsModel : ExternalDeviceChannelSettingsModel<LineDeviceChannelModel>
    {
        public int Port { get; set; }
    }

    public class LineDevicePlugin : RealtimeConsumerBase<LineDeviceSettingsModel, LineDeviceChannelModel>, IConsumerPlugin
    {
        #region Fields

        private readonly BlockingCollection<Measurement> _lines = new BlockingCollection<Measurement>();
        private readonly List<Measurement> _polled = new List<Measurement>();
        private EnqueueMeasurementsCallback _callback;
        private DeviceListener _listener;
        private Measurement _newest;
        private bool _isAcquiring;

        #endregion

        #region Properties

        public string Name => "LineDevice";

        public string Description => "Receives lines of channel values from a device over TCP (stand-in for a device plugin)";

        public IPluginInfo Info { get; } = new StubPluginInfo(new Dictionary<string, int> { { "Device", 5101 } });

        public bool IsConnected => _listener != null;

        public bool IsRealtimeAcquisitionRunning => _isAcquiring && _settings.DaqSettings?.SampleRate == 0;

        public PreparationsModel CurrentPreparations { get; private set; } = new PreparationsModel();

        public ConcurrentQueue<IPluginProblem> TransmissionProblems { get; } = new ConcurrentQueue<IPluginProblem>();

        #endregion

        #region Public methods

        public bool Initialize(string pluginSettings, out List<IPluginProblem> problems)
        {
            return Initialize(Name, pluginSettings, null, out problems);
        }

        public bool Initialize(string deviceName, string pluginSettings, EnqueueMeasurementsCallback callback, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            try
            {
                _settings = JsonConvert.DeserializeObject<LineDeviceSettingsModel>(pluginSettings);
                _callback = callback;
                CreateChannelMapping(deviceName);
                _listener = new DeviceListener(this, _settings.Port);
                _listener.Start();
            }
            catch (Exception ex)
            {
                problems.Add(new PluginFatalProblem(this, "Initializing the device failed", ex));
                return false;
            }

            return StartRealtimeReceiver($"port {_settings.Port}", problems, this);
        }

        public bool Prepare(string pluginPreparations, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            CurrentPreparations = JsonConvert.DeserializeObject<PreparationsModel>(pluginPreparations);
            return true;
        }

        public bool Connect(out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            return IsConnected;
        }

        public bool Disconnect(out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            StopRealtimeReceiver($"port {_settings?.Port}", problems, this);
            _listener?.Stop();
            _listener = null;
            return problems.Count == 0;
        }

        public bool ExecuteOnEvent(EventType eventType, EventDataModel eventData, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            return true;
        }

        public bool Start(out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            lock (_polled)
            {
                _polled.Clear();
                _isAcquiring = true;
            }
            return true;
        }

        public bool Stop(out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            _isAcquiring = false;
            return true;
        }

        public Measurement GetMeasurement(IReadOnlyList<IPluginChannel> channels, CancellationToken cancellationToken)
        {
            // A snapshot: the newest line, waiting for the first one to arrive.
            while (_newest == null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(10);
            }

            return RemoveInactiveMeasurement(_newest);
        }

        public IReadOnlyList<Measurement> GetMeasurements(IReadOnlyList<IPluginChannel> channels, CancellationToken cancellationToken)
        {
            lock (_polled)
            {
                var measurements = _polled.Select(RemoveInactiveMeasurement).ToList();
                _polled.Clear();
                return measurements;
            }
        }

        #endregion

        #region Protected methods

        protected override void ReadRealtimeDataMeasurements(CancellationToken cancellationToken)
        {
            if (!_lines.TryTake(out var measurement, 100) || !_isAcquiring)
            {
                return;
            }

            if (IsRealtimeAcquisitionRunning)
            {
                _callback?.Invoke(new[] { RemoveInactiveMeasurement(measurement) });
                return;
            }

            lock (_polled)
            {
                _polled.Add(measurement);
            }
        }

        #endregion

        #region Private methods

        private void Receive(string line)
        {
            try
            {
                var values = line.Split(',').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
                var measurement = new Measurement(_channelMapping.Count) { Timestamp = TimeStamp.GetNtpTimeStampUtcNow() };
                Array.Copy(values, measurement.ChannelValues, Math.Min(values.Length, measurement.ChannelValues.Length));
                _newest = measurement;
                _lines.Add(measurement);
            }
            catch (FormatException ex)
            {
                _log.Warn($"Line \"{line}\" dropped", ex);
            }
        }

        #endregion

        /// <summary>
        /// Accepts device connections and hands each line they send to the plugin.
        /// </summary>
        private class DeviceListener : TcpServerBase
        {
            private readonly LineDevicePlugin _plugin;

            public DeviceListener(LineDevicePlugin plugin, int port) : base(port)
            {
                _plugin = plugin;
            }

            public void Start()
            {
                CreateServer();
                StartServer();
            }

            public void Stop()
            {
                StopServer();
            }

            protected override Thread HandleClientConnection(TcpClient client)
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        var reader = new StreamReader(client.GetStream());
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            _plugin.Receive(line);
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                    {
                        // The listener closes its clients when it stops.
                    }
                }) { IsBackground = true };
                thread.Start();
                return thread;
            }
        }
    }
}
