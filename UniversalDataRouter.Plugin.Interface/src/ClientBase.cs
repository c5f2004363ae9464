/*
 * Provides the shared publishing pipeline for client connections. InitializeTopicPayload must run
 * first: it fills in defaults and empty lists, prepares channel calculations and decides which
 * timer indices have their timestamps kept. PublishTopicPayload turns each topic's channels into
 * data items with statistics and calculation results, then passes formatted text to the subclass's
 * OnPublishTopic, either once per topic or once per channel topic. The PublishBinaryPayload
 * overloads pass raw samples to OnPublishBinary instead. Timestamps arrive separately through
 * StoreTimestamps and are read with TryGetTimestamps, and problems are queued in
 * TransmissionProblems for the client controller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using UniversalDataRouter.Plugin.Interface.Entities;
using UniversalDataRouter.Plugin.Interface.Entities.Problems;
using UniversalDataRouter.Plugin.Interface.Interfaces;
using TopicPayload = UniversalDataRouter.Plugin.Interface.Entities.TopicPayload;

namespace UniversalDataRouter.Plugin.Interface
{
    /// <summary>
    ///     Specifies a <see cref="IClientPlugin" /> sends data values.
    /// </summary>
    public abstract class ClientBase
    {
        /// <summary>
        /// The logger comes from the method running the field initializer, so it is named after
        /// ClientBase for every subclass; it is protected and not readonly, so a subclass may
        /// replace it.
        /// </summary>
        protected ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        ///     Message of the last problem that occurred while transmitting over the client connection.
        /// </summary>
        private string _lastTransmissionProblemMessage = string.Empty;

        /// <summary>
        ///     Problems occurred while transmitting over the client connection.
        /// </summary>
        public ConcurrentQueue<IPluginProblem> TransmissionProblems { get; } = new ConcurrentQueue<IPluginProblem>();

        /// <summary>
        ///     Connection specific device identification.
        /// </summary>
        public string DeviceIdentification { get; } = string.Empty;

        #region Payload

        /// <summary>
        ///     Timer indices with corresponding timestamps.
        /// </summary>
        private readonly Dictionary<int, double[]> _timestampsDictionary = new Dictionary<int, double[]>();

        /// <summary>
        ///     Initializes all transmission endpoints with payload data.
        /// </summary>
        /// <param name="settings">Client settings.</param>
        /// <param name="problems">Data mapping problems.</param>
        /// <param name="plugin">Used plugin</param>
        protected void InitializeTopicPayload<T>(SettingsModel<T> settings, List<IPluginProblem> problems,
            IPlugin plugin) where T : TopicModel
        {
            // An unset separator is the default char '\0', and it is replaced with the plugin's
            // default so that channel topic paths built during publishing always have a real
            // separator.
            if (settings.TopicStructureSeparator == default(char)) settings.TopicStructureSeparator = plugin.Info.DefaultTopicStructureSeparator;
            _log.Info($"TopicStructureSeparator: {settings.TopicStructureSeparator}");
            // Null lists are replaced with empty ones so that the loops here and in the publish
            // methods can iterate without null checks.
            if (settings.PayloadTemplates == null) settings.PayloadTemplates = new List<TopicPayload.PayloadTemplate>();
            foreach (var template in settings.PayloadTemplates) OnInitializePayloadTemplate(template);
            if (settings.Topics == null) settings.Topics = new List<T>();
            // Cleared on every initialization, so timer indices from an earlier configuration stop
            // being stored by StoreTimestamps.
            _timestampsDictionary.Clear();
            foreach (var topic in settings.Topics)
            {
                // The hook runs before topic.Initialize, so an override sees the topic as
                // configured, before initialization has acted on it.
                OnInitializeTopic(topic);
                topic.Initialize(settings);
                if (topic.Channels == null) topic.Channels = new List<DataMappingItemModel>();
                foreach (var channel in topic.Channels)
                {
                    // Calculations are prepared once here, and later ExecuteCalculations calls
                    // during publishing depend on it; any setup problems go into the caller's
                    // list.
                    channel.InitializeCalculations(problems);
                    // Only non-negative time indices are registered, each once even when several
                    // channels share it, and each starts with an empty array until StoreTimestamps
                    // supplies values.
                    if (channel.TimeIndex >= 0 && !_timestampsDictionary.ContainsKey(channel.TimeIndex)) _timestampsDictionary.Add(channel.TimeIndex, Array.Empty<double>());
                }
            }
        }

        /// <summary>
        ///     Initializes the payload template.
        /// </summary>
        /// <param name="payloadTemplate">Payload template information</param>
        protected virtual void OnInitializePayloadTemplate(TopicPayload.PayloadTemplate payloadTemplate)
        {
            // A flag counts as on for any FormatOnOff value other than the enum's default.
            _log.Info($"PayloadTemplateId: {payloadTemplate.Id}, IgnoreMainTopic: {payloadTemplate.IgnoreMainTopicOnOff != default(TopicPayload.FormatOnOff)}");
            _log.Info($"CreateChannelTopics: {payloadTemplate.CreateChannelTopicsOnOff != default(TopicPayload.FormatOnOff)}");
        }

        /// <summary>
        ///     Initializes a topic.
        /// </summary>
        /// <param name="topic">Topic information.</param>
        protected virtual void OnInitializeTopic<T>(T topic) where T : TopicModel
        {
            _log.Info($"Topic: {topic.Path}, PayloadFormat: {topic.PayloadFormat}, PayloadTemplateId: {topic.PayloadTemplateId}");
        }

        /// <summary>
        ///     Transmits the topics as payload.
        /// </summary>
        /// <param name="settings">Current topics.</param>
        /// <param name="channelSamples">Current channel values.</param>
        /// <param name="channelStatistics">Current channel Statistic.</param>
        /// <param name="problems">Transmission problems.</param>
        /// <param name="plugin">Used plugin</param>
        /// <returns>The result of publishing payload.</returns>
        protected bool PublishTopicPayload<T>(SettingsModel<T> settings, List<double[]> channelSamples, List<double[]> channelStatistics, List<IPluginProblem> problems,
            IPlugin plugin) where T : TopicModel
        {
            // One flag covers all topics. Any topic whose payload format is unsupported makes it
            // false, and that topic is skipped.
            var isOk = true;
            foreach (var topic in settings.Topics)
            {
                if (!topic.IsPayloadFormatSupported)
                {
                    var problem = $"Unsupported payload format for topic \"{topic.Path}\"";
                    _log.Error(problem);
                    problems.Add(new PluginProblem(plugin, problem));
                    isOk = false;
                    continue;
                }

                // Each topic is published on its own task, which this method does not await. The
                // returned value is read before most of these tasks finish; a task can only turn
                // it false, so it never hides a failed format check.
                Task.Run(() =>
                {
                    var problemlist = new List<IPluginProblem>();
                    var topicData = GetTopicData(topic, channelSamples, channelStatistics, problemlist, plugin);

                    // With channel topics enabled, every channel is formatted and published alone
                    // under its own path; otherwise all channels of the topic go out as one
                    // formatted payload on the topic path.
                    if (topic.PayloadTemplate.IsCreateChannelTopics)
                    {
                        foreach (var data in topicData)
                        {
                            //Is needed to use Channel topics path structure
                            var fullTopic = $"{topic.Path}{settings.TopicStructureSeparator}{data.Name}";
                            if (topic.PayloadTemplate.IsIgnoreMainTopic)
                            {
                                // This drops everything up to and including the first separator.
                                // Example: Path "main", separator '/', channel "temp" gives
                                // "main/temp", and removing 5 characters leaves "temp". For Path
                                // "plant/line1" the result is "line1/temp", because only the first
                                // segment is removed.
                                var charPosition = fullTopic.IndexOf(settings.TopicStructureSeparator) + 1;
                                fullTopic = fullTopic.Remove(0, charPosition);
                            }

                            if (!OnPublishTopic(topic, fullTopic, topic.PayloadTemplate.GetFormattedTopicPayload(data), problemlist)) isOk = false;
                        }
                    }
                    else
                    {
                        if (!OnPublishTopic(topic, topic.Path, topic.PayloadTemplate.GetFormattedTopicPayload(topicData), problemlist)) isOk = false;
                    }

                    EnqueueTransmissionProblems(problemlist);
                });
            }

            return isOk;
        }


        /// <summary>
        ///     Gets the topic as payload.
        /// </summary>
        /// <param name="topic">Topic data.</param>
        /// <param name="channelSamples">Current channel values.</param>
        /// <param name="channelStatistics">Current channel Statistic.</param>
        /// <param name="problems">Transmission problems.</param>
        /// <param name="plugin">Used plugin</param>
        private List<TopicPayload.TopicDataItemModel> GetTopicData(TopicModel topic, List<double[]> channelSamples, List<double[]> channelStatistics, List<IPluginProblem> problems, IPlugin plugin)
        {
            // Builds one data item per channel in channel order. Channels with an invalid data
            // index are reported and left out, so the result can have fewer items than
            // topic.Channels.
            var channelList = new List<TopicPayload.TopicDataItemModel>();
            foreach (var channel in topic.Channels)
            {
                double[] samples;
                double[] statistics;

                // Only channelSamples is range-checked. channelStatistics is read at the same
                // index, so it must have at least as many entries as channelSamples.
                if (channel.DataIndex < 0 || channel.DataIndex >= channelSamples.Count)
                {
                    var problem = $"Invalid data index \"{channel.DataIndex}\" for topic \"{topic.Path}\"";
                    _log.Error(problem);
                    problems.Add(new PluginProblem(plugin, problem));
                    continue;
                }
                samples = channelSamples[channel.DataIndex];
                statistics = channelStatistics[channel.DataIndex];

                // Statistics are used only with at least three values, read as maximum, minimum
                // and average. A shorter array, for example two entries, gives zeros for all
                // three.
                var isStatistic = statistics.Length > 2;

                // Calculations run on the full sample array before the samples may be cleared
                // below. This order lets publish-only-calculations mode still produce results from
                // real data.
                var calculationResults = GetCalculationResults(channel, samples, problems);

                // In calculations-only mode the samples are replaced with an empty array, so the
                // item reports NumberOfSamples 0 while Calculations stays filled.
                if (channel.PublishOnlyCalculationsOnOff != default(TopicPayload.FormatOnOff))  
                    samples = Array.Empty<double>();

                var dataItem = new TopicPayload.TopicDataItemModel
                {
                    Name = channel.Name,
                    Unit = channel.Unit,
                    SampleRateGroup = channel.SampleRateGroup,
                    TimeBetweenSamples = channel.TimeBetweenSamples,
                    MaxValue = isStatistic ? statistics[0] : 0,
                    MinValue = isStatistic ? statistics[1] : 0,
                    Average = isStatistic ? statistics[2] : 0,
                    NumberOfSamples = samples.Length,
                    Samples = samples,
                    NumberOfCalculations = calculationResults.Count,
                    Calculations = calculationResults
                };
                channelList.Add(dataItem);
            }

            return channelList;
        }

        /// <summary>
        ///     Gets a channel calculation result
        /// </summary>
        /// <param name="channel">Channel information</param>
        /// <param name="samples">Current channel values.</param>
        /// <param name="problems">Transmission problems.</param>
        /// <returns>Processed result form channel</returns>
        private static List<TopicPayload.TopicCalcItemModel> GetCalculationResults(DataMappingItemModel channel, double[] samples, List<IPluginProblem> problems)
        {
            // ExecuteCalculations must run first because the loop copies each calculation's Result
            // as it stands afterwards; the list has one entry per configured calculation, in
            // order.
            channel.ExecuteCalculations(samples, problems);
            var calcList = new List<TopicPayload.TopicCalcItemModel>();
            foreach (var calculation in channel.Calculations)
            {
                var calc = new TopicPayload.TopicCalcItemModel
                {
                    Name = calculation.Name,
                    Type = calculation.Type,
                    Result = calculation.Result
                };
                calcList.Add(calc);
            }

            return calcList;
        }

        /// <summary>
        ///     Publishes channel samples mapped to clients topic as binary.
        /// </summary>
        /// <param name="settings">Client settings.</param>
        /// <param name="channelSamples">Channel samples with index.</param>
        /// <param name="problems">Data publish problems.</param>
        /// <param name="plugin">Used plugin</param>
        /// <returns>The result of publishing payload.</returns>
        protected bool PublishBinaryPayload<T>(SettingsModel<T> settings, List<KeyValuePair<int, double[]>> channelSamples, List<IPluginProblem> problems, IPlugin plugin)
            where T : TopicModel
        {
            // Same per-topic format check and background publishing as PublishTopicPayload, but
            // every topic receives the same indexed sample list unchanged.
            var isOk = true;

            foreach (var topic in settings.Topics)
            {
                if (!topic.IsPayloadFormatSupported)
                {
                    var problem = $"Unsupported payload format for topic \"{topic.Path}\"";
                    _log.Error(problem);
                    problems.Add(new PluginProblem(plugin, problem));
                    isOk = false;
                    continue;
                }

                Task.Run(() =>
                {
                    var problemlist = new List<IPluginProblem>();
                    if (!OnPublishBinary(topic, topic.Path, channelSamples, problemlist)) isOk = false;
                    // Only this task's problems are queued for the controller; the caller's list
                    // stays with the caller, which reads it while the task may still run.
                    EnqueueTransmissionProblems(problemlist);
                });
            }

            return isOk;
        }

        /// <summary>
        ///     Publishes channel samples mapped to clients topic as binary.
        /// </summary>
        /// <param name="settings">Client settings.</param>
        /// <param name="samples">Channel samples with key of timer index.</param>
        /// <param name="problems">Data publish problems.</param>
        /// <param name="plugin">Used plugin</param>
        /// <returns>The result of publishing payload.</returns>
        protected bool PublishBinaryPayload<T>(SettingsModel<T> settings, KeyValuePair<int, double[]> samples, List<IPluginProblem> problems, IPlugin plugin)
            where T : TopicModel
        {
            // Variant for a single sample block keyed by timer index. Every supported topic
            // receives the same block on its own unawaited task.
            var isOk = true;

            foreach (var topic in settings.Topics)
            {
                if (!topic.IsPayloadFormatSupported)
                {
                    var problem = $"Unsupported payload format for topic \"{topic.Path}\"";
                    _log.Error(problem);
                    problems.Add(new PluginProblem(plugin, problem));
                    isOk = false;
                    continue;
                }

                Task.Run(() =>
                {
                    var problemlist = new List<IPluginProblem>();
                    if (!OnPublishBinary(topic, topic.Path, samples, problemlist)) isOk = false;
                    EnqueueTransmissionProblems(problemlist);
                });
            }

            return isOk;
        }

        /// <summary>
        ///     Publishes channel samples mapped to clients topic as payload.
        /// </summary>
        /// <param name="topic">Channel topic.</param>
        /// <param name="topicPath">Path the payload is published under.</param>
        /// <param name="payload">Formatted payload.</param>
        /// <param name="publishProblems">Data publish problems.</param>
        /// <returns>The result of publishing payload.</returns>
        protected abstract bool OnPublishTopic<T>(T topic, string topicPath, string payload, List<IPluginProblem> publishProblems) where T : TopicModel;

        /// <summary>
        ///     Send a payload message to the client connection.
        /// </summary>
        /// <param name="topic">Channel topic.</param>
        /// <param name="topicPath">Path the samples are published under.</param>
        /// <param name="channelSamples">Channel samples with index.</param>
        /// <param name="publishProblems">Data publish problems.</param>
        /// <returns>The result of publishing payload.</returns>
        protected abstract bool OnPublishBinary<T>(T topic, string topicPath, List<KeyValuePair<int, double[]>> channelSamples, List<IPluginProblem> publishProblems) where T : TopicModel;

        /// <summary>
        ///     Send a payload message to the client connection.
        /// </summary>
        /// <param name="topic">Channel topic.</param>
        /// <param name="topicPath">Path the samples are published under.</param>
        /// <param name="samples">Channel samples with key of timer index.</param>
        /// <param name="publishProblems">Data publish problems.</param>
        /// <returns>The result of publishing payload.</returns>
        protected abstract bool OnPublishBinary<T>(T topic, string topicPath, KeyValuePair<int, double[]> samples, List<IPluginProblem> publishProblems) where T : TopicModel;

        #endregion

        #region Shared Functions

        /// <summary>
        ///     Initialize first timestamps to same timestamp.
        /// </summary>
        /// <param name="settings">Client settings.</param>
        /// <returns>The timestamp.</returns>
        protected long InitializeFirstTimestamp<T>(SettingsModel<T> settings) where T : TopicModel
        {
            // All channels get this single UTC tick value, so the channels begin with one shared
            // starting point and GetMinFirstTimestamp returns this value until a channel's
            // timestamp changes.
            var firstTimestamp = DateTime.UtcNow.Ticks;
            _log.Info($"FirstTimestampTicks: {firstTimestamp}");
            foreach (var topic in settings.Topics) topic.Channels.ForEach(channel => { channel.FirstTimestampAsTicks = firstTimestamp; });

            return firstTimestamp;
        }

        /// <summary>
        ///     Identify the minimum first timestamp of all channels.
        /// </summary>
        /// <param name="settings">Client settings.</param>
        /// <returns>The timestamp.</returns>
        protected static long GetMinFirstTimestamp<T>(SettingsModel<T> settings) where T : TopicModel
        {
            // Starts at long.MaxValue, so with no topics, or only topics without channels, the
            // result stays long.MaxValue.
            var firstTimestamp = long.MaxValue;
            // Prepending the running minimum keeps it in each topic's Min, which therefore never
            // runs on an empty sequence. Example: topics with ticks {5, 9} and {7} give 5 and then
            // min(5, 7) = 5.
            foreach (var topic in settings.Topics)
                firstTimestamp = topic.Channels.Select(channel => channel.FirstTimestampAsTicks).Prepend(firstTimestamp).Min();

            return firstTimestamp;
        }

        /// <summary>
        ///     Sets new transmission problems of the client connection. Problem are queued and provided by the client
        ///     controller.
        /// </summary>
        /// <param name="problems">Problems occurred while transmitting over the client connection.</param>
        protected void EnqueueTransmissionProblems(IReadOnlyList<IPluginProblem> problems)
        {
            foreach (var problem in problems) EnqueueTransmissionProblem(problem);
        }

        /// <summary>
        ///     Sets new transmission problems of the client connection. Problem are queued and provided by the client
        ///     controller.
        /// </summary>
        /// <param name="problem">Problems occurred while transmitting over the client connection.</param>
        protected void EnqueueTransmissionProblem(IPluginProblem problem)
        {
            // Only a problem whose message matches the one queued just before it is skipped.
            // Messages A, A, B, A queue as A, B, A.
            if (problem.Message.Equals(_lastTransmissionProblemMessage)) return;
            TransmissionProblems.Enqueue(problem);
            _lastTransmissionProblemMessage = problem.Message;
        }

        /// <summary>
        ///     Store received timestamps.
        /// </summary>
        /// <param name="timestamps">Timestamps with timer index.</param>
        /// <param name="problems">Data publish problems.</param>
        /// <param name="plugin">Used plugin</param>
        /// <returns>The result of publishing timestamps.</returns>
        protected bool StoreTimestamps(KeyValuePair<int, double[]> timestamps, List<IPluginProblem> problems, IPlugin plugin)
        {
            // Timestamps are kept only for timer indices registered by InitializeTopicPayload; any
            // other index is ignored, and the method still reports success.
            if (!_timestampsDictionary.ContainsKey(timestamps.Key))
            {
                //More timestamps than needed, discard unused ones
                return true;
            }

            // The stored array is replaced, not extended, so TryGetTimestamps always returns the
            // most recent block for that index.
            _timestampsDictionary[timestamps.Key] = timestamps.Value;
            return true;
        }

        /// <summary>
        ///     Retrieve based on index stored timestamps.
        /// </summary>
        /// <param name="index">Index of stored timestamps.</param>
        /// <param name="timestamps">Timestamps </param>
        /// <returns>The success of retrieving the desired timestamps</returns>
        protected bool TryGetTimestamps(int index, out double[] timestamps)
        {
            // Returns true for every registered index even before timestamps arrive, and then
            // yields the empty array set during initialization.
            return _timestampsDictionary.TryGetValue(index, out timestamps);
        }

        #endregion
    }
}
