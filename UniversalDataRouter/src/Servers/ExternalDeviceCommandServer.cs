/*
 * Command server of one external device. Start makes the device's ExternalDeviceManager, starts
 * it up and listens on the port; Stop stops listening and shuts the manager down. Clients start
 * and stop the acquisition and fetch the buffered measurements:
 *   NAME?                  -> the device name
 *   CHANNELS?              -> <name>,<unit> per channel
 *   START;<channel>;...    -> OK (sample rate and buffer capacity from the device's DaqSettings)
 *   RUNNING?               -> 1 or 0
 *   COUNT?                 -> number of buffered measurements
 *   DATA?                  -> <NTP timestamp: seconds since 1900>,<value>,... per measurement
 *   STOP                   -> OK
 */
#region Using Directives

using System.Globalization;
using System.Linq;

using Newtonsoft.Json;

using UniversalDataRouter.Plugin.Interface.Entities;
using UniversalDataRouter.Plugin.Interface.Entities.Data;
using UniversalDataRouter.Plugin.Interface.Interfaces;

#endregion

namespace UniversalDataRouter.Servers
{
    internal class ExternalDeviceCommandServer : CommandServerBase
    {
        #region Fields

        private readonly string _identifier;
        private readonly IConsumerPlugin _plugin;
        private readonly string _jsonSettings;
        private readonly DaqSettingsModel _daqSettings;
        private ExternalDeviceManager _manager;

        #endregion

        #region Constructors

        public ExternalDeviceCommandServer(string identifier, int port, IConsumerPlugin consumerPlugin, string jsonSettings) : base(port)
        {
            _identifier = identifier;
            _plugin = consumerPlugin;
            _jsonSettings = jsonSettings;
            _daqSettings = JsonConvert.DeserializeObject<ExternalDeviceSettingsModel>(jsonSettings)?.DaqSettings ?? new DaqSettingsModel();
        }

        #endregion

        #region Public methods

        public override void Start()
        {
            _manager = new ExternalDeviceManager(_identifier, _jsonSettings, _plugin);
            _manager.Startup();
            base.Start();
        }

        public override void Stop()
        {
            base.Stop();
            _manager.Shutdown();
        }

        #endregion

        #region Protected methods

        protected override string Execute(string command, string[] arguments)
        {
            switch (command)
            {
                case "NAME?":
                    return _manager.DeviceName;
                case "CHANNELS?":
                    return string.Join(";", _manager.Channels.Select(channel => $"{channel.Name},{channel.Unit}"));
                case "START":
                    _manager.StartDataAcquisition(arguments.Select(name => name.ToUpper()).ToList(), _daqSettings.SampleRate, _daqSettings.BufferCapacity);
                    return "OK";
                case "RUNNING?":
                    return _manager.IsDataAcquisitionRunning ? "1" : "0";
                case "COUNT?":
                    return _manager.MeasurementsCount.ToString(CultureInfo.InvariantCulture);
                case "DATA?":
                    return string.Join(";", _manager.GetMeasurements(_manager.MeasurementsCount).Select(FormatMeasurement));
                case "STOP":
                    _manager.StopDataAcquisition();
                    return "OK";
                default:
                    return null;
            }
        }

        #endregion

        #region Private methods

        private static string FormatMeasurement(Measurement measurement)
        {
            return string.Join(",", new[] { measurement.Timestamp.ToString(CultureInfo.InvariantCulture) }
                .Concat(measurement.ChannelValues.Select(value => value.ToString(CultureInfo.InvariantCulture))));
        }

        #endregion
    }
}
