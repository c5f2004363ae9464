/*
 * Stand-in for a message broker client plugin: a producer that publishes into a file instead of a
 * broker. Its settings are the plugin interface's SettingsModel of topics plus OutputFile. Connect
 * opens the file and Disconnect closes it; each published message is one line, "<topic> <payload>".
 * Samples with statistics go through the topic payload templates; keyed samples are written as
 * "<index>:<values>", followed by "@<timestamps>" when timestamps are stored for the channel's
 * time index. StartPublishing and StopPublishing switch publishing on and off, and PluginControl
 * writes the event data's Note as the line "control #<note>".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UniversalDataRouter.Plugin.Interface;
using UniversalDataRouter.Plugin.Interface.Entities;
using UniversalDataRouter.Plugin.Interface.Entities.Enums;
using UniversalDataRouter.Plugin.Interface.Entities.Problems;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.StubPlugins
{
    public class FileProducerSettingsModel : SettingsModel<TopicModel>
    {
        public string OutputFile { get; set; }
    }

    public class FileProducerEventData : EventDataModel
    {
        public string Note { get; set; }
    }

    public class FileProducerPlugin : ClientBase, IProducerPlugin, IEventDataProvider
    {
        #region Fields

        private readonly object _fileLock = new object();
        private FileProducerSettingsModel _settings;
        private StreamWriter _writer;
        private bool _isPublishing = true;

        #endregion

        #region Properties

        public string Name => "FileProducer";

        public string Description => "Publishes topic payloads as lines of a file (stand-in for a message broker client)";

        public IPluginInfo Info { get; } = new StubPluginInfo(new Dictionary<string, int>(), "Json", "Custom", "BlockAverageToString");

        public bool IsConnected => _writer != null;

        public PreparationsModel CurrentPreparations { get; private set; } = new PreparationsModel();

        #endregion

        #region Public methods

        public bool Initialize(string pluginSettings, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            _settings = Parse<FileProducerSettingsModel>(pluginSettings, "Parsing settings failed", problems);
            if (_settings == null) return false;
            if (string.IsNullOrEmpty(_settings.OutputFile))
            {
                problems.Add(new PluginProblem(this, "No output file given"));
                return false;
            }

            InitializeTopicPayload(_settings, problems, this);
            return problems.Count == 0;
        }

        public bool Prepare(string pluginPreparations, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            var preparations = Parse<PreparationsModel>(pluginPreparations, "Parsing preparations failed", problems);
            if (preparations == null) return false;
            CurrentPreparations = preparations;
            return true;
        }

        public bool Connect(out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            try
            {
                lock (_fileLock)
                {
                    _writer = _writer ?? new StreamWriter(_settings.OutputFile, true) { AutoFlush = true };
                }
                return true;
            }
            catch (Exception ex)
            {
                problems.Add(new PluginFatalProblem(this, $"Opening \"{_settings.OutputFile}\" failed", ex));
                return false;
            }
        }

        public bool Disconnect(out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            lock (_fileLock)
            {
                _writer?.Dispose();
                _writer = null;
            }
            return true;
        }

        public bool ExecuteOnEvent(EventType eventType, EventDataModel eventData, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            switch (eventType)
            {
                case EventType.StartPublishing:
                    _isPublishing = true;
                    return true;
                case EventType.StopPublishing:
                    _isPublishing = false;
                    return true;
                case EventType.PluginControl when eventData is FileProducerEventData control:
                    return Write("control", "#" + control.Note, problems);
                default:
                    problems.Add(new PluginProblem(this, $"Event {eventType} not supported"));
                    return false;
            }
        }

        public EventDataModel ConvertEventData(EventType type, string pluginEventData, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            return Parse<FileProducerEventData>(pluginEventData, "Parsing event data failed", problems);
        }

        public bool PublishChannels(List<double[]> channelSamples, List<double[]> channelStatistics, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            return CanPublish(problems) ? PublishTopicPayload(_settings, channelSamples, channelStatistics, problems, this) : problems.Count == 0;
        }

        public bool PublishChannels(List<KeyValuePair<int, double[]>> channelSamples, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            return CanPublish(problems) ? PublishBinaryPayload(_settings, channelSamples, problems, this) : problems.Count == 0;
        }

        public bool PublishSamples(KeyValuePair<int, double[]> samples, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            return CanPublish(problems) ? PublishBinaryPayload(_settings, samples, problems, this) : problems.Count == 0;
        }

        public bool PublishTimestamps(KeyValuePair<int, double[]> timestamps, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            return StoreTimestamps(timestamps, problems, this);
        }

        #endregion

        #region Protected methods

        protected override bool OnPublishTopic<T>(T topic, string topicPath, string payload, List<IPluginProblem> publishProblems)
        {
            return Write(topicPath, payload, publishProblems);
        }

        protected override bool OnPublishBinary<T>(T topic, string topicPath, List<KeyValuePair<int, double[]>> channelSamples, List<IPluginProblem> publishProblems)
        {
            return Write(topicPath, string.Join(" ", channelSamples.Select(samples => FormatSamples(topic, samples))), publishProblems);
        }

        protected override bool OnPublishBinary<T>(T topic, string topicPath, KeyValuePair<int, double[]> samples, List<IPluginProblem> publishProblems)
        {
            return Write(topicPath, FormatSamples(topic, samples), publishProblems);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// False while publishing is off, and false with a queued problem while not connected.
        /// </summary>
        private bool CanPublish(List<IPluginProblem> problems)
        {
            if (!IsConnected)
            {
                var problem = new PluginProblem(this, "Publishing failed: not connected");
                problems.Add(problem);
                EnqueueTransmissionProblem(problem);
                return false;
            }

            return _isPublishing;
        }

        private string FormatSamples(TopicModel topic, KeyValuePair<int, double[]> samples)
        {
            var text = $"{samples.Key}:{Join(samples.Value)}";
            var channel = topic.GetDataMappingItem(samples.Key);
            if (channel != null && TryGetTimestamps(channel.TimeIndex, out var timestamps) && timestamps.Length > 0)
            {
                text += "@" + Join(timestamps);
            }

            return text;
        }

        private static string Join(IEnumerable<double> values) => string.Join(",", values.Select(value => value.ToString(CultureInfo.InvariantCulture)));

        private bool Write(string topic, string payload, List<IPluginProblem> problems)
        {
            lock (_fileLock)
            {
                if (_writer == null)
                {
                    problems.Add(new PluginProblem(this, "Publishing failed: not connected"));
                    return false;
                }

                _writer.WriteLine($"{topic} {payload}");
                return true;
            }
        }

        private T Parse<T>(string json, string message, List<IPluginProblem> problems) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json) ?? throw new JsonException("No settings object");
            }
            catch (Exception ex)
            {
                problems.Add(new PluginFatalProblem(this, message, ex));
                return null;
            }
        }

        #endregion
    }
}
