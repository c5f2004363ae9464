/*
 * Routes measurement data from an acquisition host to plugins and reports each outcome as a bool
 * plus a JSON problem list. Initialize sets up log4net, loads the plugin assemblies and starts one
 * command server per configured external device. Configure then builds the client and server
 * plugin lists that every later call works through. Client plugins go through Prepare, Connect,
 * the Transmit family and Disconnect, while server plugins use Start and Stop, and only client
 * plugins that are producers receive samples or timestamps. Each step tries every plugin even
 * after one fails, collects their problems, adds a summary problem on failure and serializes
 * everything through GetJsonProblems, which appends the log file path once it is known.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UniversalDataRouter.Plugin.Interface;
using UniversalDataRouter.Plugin.Interface.Entities;
using UniversalDataRouter.Plugin.Interface.Entities.Problems;
using UniversalDataRouter.Plugin.Interface.Interfaces;
using UniversalDataRouter.Servers;

namespace UniversalDataRouter
{
    /// <inheritdoc />
    public class Router : IComRouter
    {
        private const string MANUFACTURER_FOLDER = "BELROFEN";
        private const string APPLICATION_FOLDER = "UniversalDataRouter";
        /// <summary>
        /// Subfolder of the common data path from which Initialize loads plugin assemblies.
        /// </summary>
        private const string PLUGIN_ASSEMBLIES_FOLDER = "PluginAssemblies";
        private const string LOGGING_FOLDER = "Loggings";
        private const string LOG_CONFIG_FILE = "log4net.config";
        /// <summary>
        /// Read from the common data folder; its top-level properties are keyed by external device
        /// identifier.
        /// </summary>
        private const string EXTERNAL_DEVICES_SETTINGS_FILE = "ExternalDevicesSettings.json";
        /// <summary>
        /// Name of a log4net appender, not a file name; GetLogFileName resolves it to that
        /// appender's file path.
        /// </summary>
        private const string LOG_FILE_APPENDER_NAME = "file";

        /// <summary>
        /// Static so the static helpers ParseSettings, ParseConfiguration and
        /// GetSamplesFromDataItems can log as well; the logger is named after the declaring type.
        /// </summary>
        private static readonly ILog _Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Set only at the end of the parameterless Initialize, so an exception during log or
        /// plugin loading leaves it false and a later call runs the whole setup again.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Command servers that started successfully; Terminate or the next configuration stops
        /// each of them.
        /// </summary>
        private readonly List<CommandServerBase> _servers = new List<CommandServerBase>();
        /// <summary>
        /// Filled by Configure with client plugins whose Initialize succeeded; every data,
        /// connection and event call goes through this list in insertion order.
        /// </summary>
        private readonly List<IClientPlugin> _clientPlugins = new List<IClientPlugin>();
        /// <summary>
        /// Filled by Configure with server plugins; only Start and Stop use them.
        /// </summary>
        private readonly List<IServerPlugin> _serverPlugins = new List<IServerPlugin>();

        /// <summary>
        /// Path of the file appender, found after log4net is configured; while it is empty,
        /// GetJsonProblems adds no log pointer.
        /// </summary>
        private string _logFileName = string.Empty;

        public Router()
        {
            // Machine-wide data root: plugin assemblies, the log4net configuration and the
            // external device settings are all read from here.
            CommonDataPath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), MANUFACTURER_FOLDER, APPLICATION_FOLDER));
            // Per-user roaming root, used here only for the logging folder.
            UserDataPath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), MANUFACTURER_FOLDER, APPLICATION_FOLDER));
        }

        /// <inheritdoc />
        public bool Initialize(string jsonRouterConfig, out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            // The parameterless setup runs first so logging and the plugin factory are ready
            // before the configuration is parsed and device plugins are created; it returns true
            // whenever it returns, so the result here turns false only through the command
            // servers.
            var result = Initialize();

            // A JSON error yields null plus a fatal problem, and then no command server is
            // started.
            var configuration = ParseConfiguration(jsonRouterConfig, problems);
            if (configuration != null)
            {
                var jsonExternalDeviceSetting = "{}";
                var externalDeviceSettings = Path.Combine(CommonDataPath, EXTERNAL_DEVICES_SETTINGS_FILE);
                // When the file is absent, the settings are an empty object, so no device finds
                // settings of its own.
                if (File.Exists(externalDeviceSettings))
                {
                    jsonExternalDeviceSetting = File.ReadAllText(externalDeviceSettings);
                }

                // StartCommandServers tries every device before returning, so problems from all
                // devices are collected even when one fails.
                if (!StartCommandServers(configuration.ExternalDevices, jsonExternalDeviceSetting, problems))
                {
                    result = false;
                }
            }

            // Always serialized, even when empty, so callers get a JSON array on every path.
            jsonProblems = GetJsonProblems(problems);
            return result;
        }

        public bool Initialize()
        {
            // Repeated calls return at once, so plugin assemblies are loaded and log4net is
            // configured only once per instance.
            if (_isInitialized)
            {
                return true;
            }

            // Makes sure the per-user logging folder exists before log4net reads its configuration
            // and sets up its appenders.
            Directory.CreateDirectory(Path.Combine(UserDataPath, LOGGING_FOLDER));
            XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()), new FileInfo(Path.Combine(CommonDataPath, LOG_CONFIG_FILE)));
            // Must come after the configuration is loaded, because the appender it looks for only
            // exists from then on.
            _logFileName = GetLogFileName(LOG_FILE_APPENDER_NAME);

            // CreateRouterPlugin and CreatePlugins later rely on the assemblies loaded here from
            // the common data folder.
            PluginFactory.LoadPlugins(Path.Combine(CommonDataPath, PLUGIN_ASSEMBLIES_FOLDER));

            _isInitialized = true;
            _Log.Info("Initialized");
            return true;
        }

        /// <inheritdoc />
        public void Terminate()
        {
            // Only the command servers are stopped here; the problem list passed in is discarded,
            // and plugins keep their state until Disconnect or Stop is called.
            StopCommandServers(new List<IPluginProblem>());

            _Log.Info("Terminated");
        }

        /// <inheritdoc />
        public static Dictionary<string, string> PluginDescriptions => GetPluginDescriptions();

        /// <inheritdoc />
        public static Dictionary<string, IPluginInfo> PluginInfos => GetPluginInfos();

        /// <inheritdoc />
        public bool IsConnected => IsPluginConnected(null);

        /// <inheritdoc />
        public string CommonDataPath { get; }

        /// <summary>
        /// Per-user folder that holds the logging subfolder.
        /// </summary>
        private string UserDataPath { get; }

        /// <inheritdoc />
        public string GetJsonPluginDescriptions()
        {
            // Builds a fresh dictionary on every call, which creates new instances of all
            // available plugins.
            return JsonConvert.SerializeObject(GetPluginDescriptions());
        }

        /// <inheritdoc />
        public string GetJsonPluginInfos()
        {
            // Like the descriptions, each call creates new plugin instances to read their infos.
            return JsonConvert.SerializeObject(GetPluginInfos());
        }

        /// <inheritdoc />
        public bool Configure(string jsonSettings, out string jsonProblems)
        {
            // Set by each branch or by the catch and then merged; the continue statements skip the
            // merge for plugins that initialized successfully.
            List<IPluginProblem> problems;

            var problemsOfAll = new List<IPluginProblem>();

            // Emptied before parsing, so a new configuration replaces the previous plugin set
            // completely, and a failed parse leaves no plugins at all.
            _clientPlugins.Clear();
            _serverPlugins.Clear();

            // Each top-level property name is a plugin name, and its value holds that plugin's
            // settings.
            var jObject = ParseSettings(jsonSettings, "Parsing configuration settings failed", problemsOfAll);
            if (jObject == null)
            {
                jsonProblems = GetJsonProblems(problemsOfAll);
                return false;
            }

            var allOk = true;
            foreach (var item in jObject)
            {
                var pluginName = item.Key;
                // Each plugin gets only its own subtree as compact text; for example {"A":{"x":1}}
                // gives plugin A the text {"x":1}.
                var jsonPluginSettings = item.Value.ToString(Formatting.None);

                IPlugin pluginInstance = null;
                try
                {
                    pluginInstance = PluginFactory.CreateRouterPlugin(pluginName);

                    // A plugin implementing both interfaces is treated only as a client plugin,
                    // because this check comes first.
                    if (pluginInstance is IClientPlugin clientPlugin)
                    {
                        // A plugin whose Initialize fails is not added, so later steps never see
                        // it; the problems it reported are merged below.
                        if (clientPlugin.Initialize(jsonPluginSettings, out problems))
                        {
                            _clientPlugins.Add(clientPlugin);
                            continue;
                        }
                    }
                    else if (pluginInstance is IServerPlugin serverPlugin)
                    {
                        if (serverPlugin.Initialize(jsonPluginSettings, out problems))
                        {
                            _serverPlugins.Add(serverPlugin);
                            continue;
                        }
                    }
                    else
                    {
                        // Covers any type other than the two plugin interfaces, including a null
                        // result from the factory.
                        problems = new List<IPluginProblem> { new PluginProblem(pluginInstance, "Unknown plugin interface type") };
                    }
                }
                catch (Exception exception)
                {
                    var message = "Create or initialize new plugin instance failed";
                    _Log.Error(message, exception);
                    // pluginInstance is still null when creation itself threw, so the problem then
                    // names no plugin.
                    problems = new List<IPluginProblem> { new PluginFatalProblem(pluginInstance, message, exception) };
                }

                problemsOfAll.AddRange(problems);

                // Any plugin that reaches this point makes the whole configuration fail, but the
                // loop goes on so the problems of all plugins are reported together.
                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("All plugins configured");
            }
            else
            {
                var message = "At least one plugin could not be correctly configured";
                _Log.Warn(message);
                // The summary problem names no plugin and follows the individual problems.
                problemsOfAll.Add(new PluginProblem(null, message));
            }

            jsonProblems = GetJsonProblems(problemsOfAll);

            return allOk;
        }

        /// <inheritdoc />
        public bool Prepare(string jsonPreparations, out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();
            // The text is parsed only to validate it; every client plugin then receives the same
            // raw text.
            if (ParseSettings(jsonPreparations, "Parsing preparation settings failed", problems) == null)
            {
                jsonProblems = GetJsonProblems(problems);
                return false;
            }

            var allOk = true;
            // All client plugins are prepared, not only producers, and one failure does not stop
            // the others.
            foreach (var clientPlugin in _clientPlugins)
            {
                if (clientPlugin.Prepare(jsonPreparations, out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("All plugins prepared");
            }
            else
            {
                var message = "At least one plugin could not be correctly prepared";
                _Log.Warn(message);
                problems.Add(new PluginProblem(null, message));
            }

            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool Connect(out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            var allOk = true;
            // Connects every client plugin in configuration order; a failed connection does not
            // skip the remaining plugins.
            foreach (var clientPlugin in _clientPlugins)
            {
                if (clientPlugin.Connect(out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("All plugins connected");
            }
            else
            {
                var message = "At least one plugin could not be correctly connected";
                _Log.Warn(message);
                problems.Add(new PluginProblem(null, message));
            }

            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool Transmit(int itemSize, int numOfRows, int numOfColumns, ref object dataItems, out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();
            // One sample array per row, in row order.
            var chDataList = new List<double[]>();
            // Holds the columns left over after each row's samples; only rows that have such
            // columns add an entry, so entry positions need not match row indexes.
            var overflowDataList = new List<double[]>();

            try
            {
                // A null dataItems throws here and is reported through the catch like any other
                // malformed input.
                var type = dataItems.GetType();
                // Only rectangular double or object arrays pass; jagged or one-dimensional arrays
                // are rejected.
                if (type != typeof(double[,]) && type != typeof(object[,]))
                {
                    throw new ArgumentException("Data items argument must be a two dimensional array");
                }

                double[,] data;
                if (type == typeof(object[,]))
                {
                    var rawData = (object[,])dataItems;
                    var rows = rawData.GetLength(0);
                    var columns = rawData.GetLength(1);
                    data = new double[rows, columns];
                    for (var rowIndex = 0; rowIndex < rows; rowIndex++)
                    {
                        for (var columnIndex = 0; columnIndex < columns; columnIndex++)
                        {
                            data[rowIndex, columnIndex] = Convert.ToDouble(rawData[rowIndex, columnIndex]);
                        }
                    }
                }
                else
                {
                    // A plain cast, so the caller's array is read in place without copying.
                    data = (double[,])dataItems;
                }

                // The dimensions passed in must match the array; for example, a 2 by 5 array with
                // numOfRows 2 and numOfColumns 4 is rejected.
                if (data.GetLength(0) != numOfRows || data.GetLength(1) != numOfColumns)
                {
                    throw new ArgumentException("Number of rows or columns does not match data items array dimensions");
                }

                // Row layout: column 0 holds the sample count n, columns 1 to n hold the samples,
                // and any remaining columns hold overflow data.
                for (var index = 0; index < numOfRows; index++)
                {
                    if (data[index, 0].GetType() != typeof(double))
                    {
                        throw new ArgumentException("Number of samples must be a double object");
                    }

                    // The cast truncates toward zero, so 3.9 means three samples. A count larger
                    // than numOfColumns minus one makes the copy below read past the row and fails
                    // through the catch, and a negative count fails at the allocation.
                    var numOfSamples = (short)data[index, 0];

                    var samples = new double[numOfSamples];
                    for (var sampleIndex = 0; sampleIndex < numOfSamples; sampleIndex++)
                    {
                        if (data[index, sampleIndex + 1].GetType() != typeof(double))
                        {
                            throw new ArgumentException("Each sample must be a double object");
                        }

                        samples[sampleIndex] = data[index, sampleIndex + 1];
                    }
                    chDataList.Add(samples);

                    // Example: with numOfColumns 6 and a count of 3, the samples come from columns
                    // 1 to 3 and the overflow from columns 4 and 5, giving 6 - 3 - 1 = 2 entries.
                    if (numOfColumns - 1 > numOfSamples)
                    {
                        var overflowData = new double[numOfColumns - numOfSamples - 1];
                        var overflowStartColumn = numOfSamples + 1;
                        for (var overflowIndex = 0; overflowIndex < overflowData.Length; overflowIndex++)
                        {
                            if (data[index, overflowIndex + overflowStartColumn].GetType() != typeof(double))
                            {
                                throw new ArgumentException("Each sample must be a double object");
                            }

                            overflowData[overflowIndex] = data[index, overflowIndex + overflowStartColumn];
                        }
                        overflowDataList.Add(overflowData);
                    }
                }
            }
            catch (Exception exception)
            {
                var message = "Analyzing data items structure failed";
                _Log.Error(message, exception);
                problems.Add(new PluginFatalProblem(null, message, exception));
                jsonProblems = GetJsonProblems(problems);
                return false;
            }

            // Also true when there are no rows at all; overflow data on its own is never
            // published, and the call succeeds without calling any plugin.
            if (chDataList.All(samples => samples.Length == 0))
            {
                _Log.Debug("No data items to transmit");
                jsonProblems = GetJsonProblems(problems);
                return true;
            }

            var allOk = true;
            foreach (var clientPlugin in _clientPlugins)
            {
                // Only producer plugins publish data; other client plugins are skipped and cannot
                // make this call fail.
                if (!(clientPlugin is IProducerPlugin producerPlugin))
                {
                    continue;
                }

                // Every producer receives the same list instances.
                if (producerPlugin.PublishChannels(chDataList, overflowDataList, out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("Data items transmitted");
            }
            else
            {
                var message = "At least one plugin could not correctly transmit data items";
                _Log.Warn(message);
                // As in the other steps, the summary problem follows the problems reported by the
                // plugins.
                problems.Add(new PluginProblem(null, message));
            }
            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool TransmitMultipleChannels(int itemSize, int numOfRows, int numOfColumns, ref object dataItems, out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();
            var chDataList = new List<double[]>();
            try
            {
                // Unlike Transmit, object arrays are not converted here: only double[,] passes,
                // and a null argument ends in the catch.
                if (dataItems.GetType() != typeof(double[,]))
                {
                    throw new ArgumentException("Data items argument must be a two dimensional array");
                }
                var data = (double[,])dataItems;
                if (data.GetLength(0) != numOfRows || data.GetLength(1) != numOfColumns)
                {
                    throw new ArgumentException("Number of rows or columns does not match data items array dimensions");
                }
                // Every column is a sample and there is no count column; for example, a 2 by 3
                // array gives two channels of three samples each.
                for (var rowIndex = 0; rowIndex < numOfRows; rowIndex++)
                {
                    var samples = new double[numOfColumns];
                    for (var sampleIndex = 0; sampleIndex < numOfColumns; sampleIndex++)
                    {
                        samples[sampleIndex] = data[rowIndex, sampleIndex];
                    }
                    chDataList.Add(samples);
                }
            }
            catch (Exception exception)
            {
                var message = "Analyzing data items structure failed";
                _Log.Error(message, exception);
                problems.Add(new PluginFatalProblem(null, message, exception));
                jsonProblems = GetJsonProblems(problems);
                return false;
            }

            // Publishing and problem reporting are left to the list overload, which keys channels
            // by row.
            return Transmit(chDataList, out jsonProblems);
        }


        /// <inheritdoc />
        public bool Transmit(List<double[]> channelSamples, out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            var allOk = true;

            // Each channel is paired with its list position as its key; for example, the third
            // array gets key 2.
            var channelSamplesList = new List<KeyValuePair<int, double[]>>();
            for (var index = 0; index < channelSamples.Count; index++)
            {
                channelSamplesList.Add(new KeyValuePair<int, double[]>(index, channelSamples[index]));
            }

            foreach (var clientPlugin in _clientPlugins)
            {
                if (!(clientPlugin is IProducerPlugin producerPlugin))
                {
                    continue;
                }

                // Producers receive the keyed channels; other client plugins are skipped.
                if (producerPlugin.PublishChannels(channelSamplesList, out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("Data items transmitted");
            }
            else
            {
                var message = "At least one plugin could not correctly transmit data items";
                _Log.Warn(message);
                problems.Add(new PluginProblem(null, message));
            }
            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool TransmitSingleChannel(int dataIndex, int itemSize, int numOfItems, ref object dataItems, out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            // Converts and checks the single-channel array; null means the problem is already
            // recorded.
            var samples = GetSamplesFromDataItems(numOfItems, dataItems, problems);
            if (samples == null)
            {
                jsonProblems = GetJsonProblems(problems);
                return false;
            }

            // dataIndex becomes the channel key that producers receive together with the samples.
            return TransmitSamples(new KeyValuePair<int, double[]>(dataIndex, samples), out jsonProblems);
        }

        /// <inheritdoc />
        public bool TransmitSamples(KeyValuePair<int, double[]> samples, out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            var allOk = true;
            foreach (var clientPlugin in _clientPlugins)
            {
                if (!(clientPlugin is IProducerPlugin producerPlugin))
                {
                    continue;
                }

                // Each producer publishes the one keyed channel; one failure does not skip the
                // others.
                if (producerPlugin.PublishSamples(samples, out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("Data items transmitted");
            }
            else
            {
                var message = "At least one plugin could not correctly transmit data items";
                _Log.Warn(message);
                problems.Add(new PluginProblem(null, message));
            }
            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool Transmit(out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            // Both lists stay empty, so every producer receives a publish call with no channels
            // and no overflow data; unlike the array overload, this one does not return early on
            // empty data.
            var chDataList = new List<double[]>();
            var overflowDataList = new List<double[]>();

            var allOk = true;
            foreach (var clientPlugin in _clientPlugins)
            {
                if (!(clientPlugin is IProducerPlugin producerPlugin))
                {
                    continue;
                }

                if (producerPlugin.PublishChannels(chDataList, overflowDataList, out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("Data items transmitted");
            }
            else
            {
                var message = "At least one plugin could not correctly transmit data items";
                _Log.Warn(message);
                problems.Add(new PluginProblem(null, message));
            }
            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool TransmitTimeChannel(int dataIndex, int itemSize, int numOfItems, ref object dataItems, out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            // Timestamps go through the same conversion and length check as samples.
            var timestamps = GetSamplesFromDataItems(numOfItems, dataItems, problems);
            if (timestamps == null)
            {
                jsonProblems = GetJsonProblems(problems);
                return false;
            }

            // dataIndex becomes the key of the timestamp array passed to producers.
            return TransmitTimestamps(new KeyValuePair<int, double[]>(dataIndex, timestamps), out jsonProblems);
        }

        /// <inheritdoc />
        public bool TransmitTimestamps(KeyValuePair<int, double[]> timestamps, out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            var allOk = true;
            foreach (var clientPlugin in _clientPlugins)
            {
                if (!(clientPlugin is IProducerPlugin producerPlugin))
                {
                    continue;
                }

                // Only producers receive timestamps; their problems are merged like those from
                // sample publishing.
                if (producerPlugin.PublishTimestamps(timestamps, out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("Timestamps transmitted");
            }
            else
            {
                var message = "At least one plugin could not correctly transmit timestamps";
                _Log.Warn(message);
                problems.Add(new PluginProblem(null, message));
            }
            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool Disconnect(out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            var allOk = true;
            // Every client plugin is asked to disconnect, whether or not it reports itself
            // connected.
            foreach (var clientPlugin in _clientPlugins)
            {
                if (clientPlugin.Disconnect(out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("All plugins disconnected");
            }
            else
            {
                var message = "At leased one plugin could not be correctly disconnected";
                _Log.Warn(message);
                problems.Add(new PluginProblem(null, message));
            }
            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool Start(out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            var allOk = true;
            // Only server plugins are started, in configuration order.
            foreach (var serverPlugin in _serverPlugins)
            {
                if (serverPlugin.Start(out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("All plugins started");
            }
            else
            {
                var message = "At leased one plugin could not be correctly started";
                _Log.Warn(message);
                problems.Add(new PluginProblem(null, message));
            }
            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool Stop(out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            var allOk = true;
            // Stops server plugins in configuration order; a failure does not skip the rest.
            foreach (var serverPlugin in _serverPlugins)
            {
                if (serverPlugin.Stop(out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("All plugins stopped");
            }
            else
            {
                var message = "At leased one plugin could not be correctly stopped";
                _Log.Warn(message);
                problems.Add(new PluginProblem(null, message));
            }
            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool ExecuteOnEvent(string jsonEventInfo, out string jsonProblems)
        {
            var problems = new List<IPluginProblem>();

            // The model is built over the configured client plugins and fills PluginName, Type and
            // Data from the JSON; when IsOk is false, the call ends with the problems the model
            // recorded.
            var eventInfoModel = new EventInfoModel(_clientPlugins);
            eventInfoModel.DeserializeFromJson(jsonEventInfo, problems);
            if (!eventInfoModel.IsOk)
            {
                jsonProblems = GetJsonProblems(problems);
                return false;
            }

            var allOk = true;
            foreach (var clientPlugin in _clientPlugins)
            {
                // An empty plugin name addresses every client plugin; otherwise only plugins whose
                // name matches exactly (ordinal and case-sensitive) are run, and a name that
                // matches none succeeds without running anything.
                if (!string.IsNullOrEmpty(eventInfoModel.PluginName) && !clientPlugin.Name.Equals(eventInfoModel.PluginName))
                {
                    continue;
                }
                if (clientPlugin.ExecuteOnEvent(eventInfoModel.Type, eventInfoModel.Data, out var pluginProblems))
                {
                    continue;
                }

                problems.AddRange(pluginProblems);

                allOk = false;
            }

            if (allOk)
            {
                _Log.Debug("All plugins executed on event");
            }
            else
            {
                var message = "At leased one plugin could not be correctly executed on event";
                _Log.Warn(message);
                problems.Add(new PluginProblem(null, message));
            }
            jsonProblems = GetJsonProblems(problems);

            return allOk;
        }

        /// <inheritdoc />
        public bool IsPluginConnected(string pluginName)
        {
            // False when no client plugins are configured; otherwise true only if every selected
            // plugin is connected. A name that selects none also gives true, because All over an
            // empty sequence is true. IsConnected passes null and so requires all client plugins
            // to be connected.
            return _clientPlugins.Count != 0 && _clientPlugins.Where(clientPlugin => string.IsNullOrEmpty(pluginName) || pluginName.Equals(clientPlugin.Name)).All(clientPlugin => clientPlugin.IsConnected);
        }

        /// <inheritdoc />
        public int GetJsonLastTransmissionProblems(out string jsonProblems)
        {
            // A null name selects all client plugins.
            return GetJsonLastTransmissionProblems(null, out jsonProblems);
        }

        /// <inheritdoc />
        public int GetJsonLastTransmissionProblems(string pluginName, out string jsonProblems)
        {
            // Problems are dequeued, so each is returned only once and a second call returns only
            // problems queued since the first.
            var problems = GetLastTransmissionProblems(pluginName);

            jsonProblems = GetJsonProblems(problems);

            // The count covers only the problems, not the appended log pointer line.
            return problems.Count;
        }

        /// <inheritdoc />
        public string GetJsonCurrentPreparations(string pluginName)
        {
            // The name is compared exactly; an unknown name yields a serialized, empty
            // PreparationsModel instead of an error.
            var clientPlugin = _clientPlugins.FirstOrDefault(item => pluginName.Equals(item.Name));
            return clientPlugin == null ? JsonConvert.SerializeObject(new PreparationsModel()) : JsonConvert.SerializeObject(clientPlugin.CurrentPreparations);
        }

        /// <summary>
        /// Creates an instance of every available plugin to read its name and description; when two
        /// plugins share a name, the first one enumerated wins.
        /// </summary>
        private static Dictionary<string, string> GetPluginDescriptions()
        {
            var result = new Dictionary<string, string>();
            foreach (var item in PluginFactory.CreatePlugins())
            {
                if (!result.ContainsKey(item.Name))
                {
                    result.Add(item.Name, item.Description);
                }
            }
            return result;
        }

        /// <summary>
        /// Same de-duplication as for descriptions: the first plugin with a given name supplies the
        /// info.
        /// </summary>
        private static Dictionary<string, IPluginInfo> GetPluginInfos()
        {
            var result = new Dictionary<string, IPluginInfo>();
            foreach (var item in PluginFactory.CreatePlugins())
            {
                if (!result.ContainsKey(item.Name))
                {
                    result.Add(item.Name, item.Info);
                }
            }
            return result;

        }

        /// <summary>
        /// Returns false before creating any server when the settings do not parse; otherwise each
        /// device is handled independently, and any device failure makes the result false.
        /// </summary>
        private bool StartCommandServers(IReadOnlyList<ExternalDeviceModel> externalDevices, string jsonSettings, List<IPluginProblem> problems)
        {
            // Servers of an earlier configuration are stopped first, so their ports are free.
            StopCommandServers(problems);

            var externalDevicesObject = ParseSettings(jsonSettings, "Parsing external device settings failed", problems);
            if (externalDevicesObject == null)
            {
                return false;
            }

            var allOk = true;
            foreach (var item in externalDevices)
            {
                IPlugin pluginInstance = null;
                try
                {
                    // The device's Plugin value names the plugin type, and a new instance is
                    // created per device, so two devices using the same plugin get separate
                    // instances.
                    pluginInstance = PluginFactory.CreateRouterPlugin(item.Plugin);
                    if (pluginInstance is IConsumerPlugin consumerPlugin)
                    {
                        // The settings are looked up by device identifier; the JObject indexer
                        // returns null for an absent key, which leads to the KeyNotFoundException
                        // below.
                        var jsonPluginSettings = externalDevicesObject[item.Identifier]?.ToString(Formatting.None);
                        if (string.IsNullOrEmpty(jsonPluginSettings))
                        {
                            throw new KeyNotFoundException($"No settings found for external device \"{item.Identifier}\"");
                        }

                        CommandServerBase server = new ExternalDeviceCommandServer(item.Identifier, item.Port, consumerPlugin, jsonPluginSettings);
                        // The server is started before it is recorded, so a start that throws
                        // leaves it out of _servers and Terminate will not stop it.
                        server.Start();

                        _servers.Add(server);
                        continue;
                    }
                    else
                    {
                        // Only consumer plugins can serve an external device; any other type is
                        // reported and counts as a failure.
                        problems.Add(new PluginProblem(pluginInstance, "Wrong plugin interface type"));
                    }
                }
                catch (Exception exception)
                {
                    var message = "Create new consumer client plugin instance failed";
                    _Log.Error(message, exception);
                    problems.Add(new PluginFatalProblem(pluginInstance, message, exception));
                }

                allOk = false;
            }

            // Logged even when some devices failed; the return value carries the outcome.
            _Log.Debug("Command servers started");

            return allOk;
        }

        private bool StopCommandServers(List<IPluginProblem> problems)
        {
            // Stops each recorded server in the order it was started, then forgets them.
            foreach (var server in _servers)
            {
                server.Stop();
            }
            _servers.Clear();

            _Log.Debug("Command servers stopped");

            return true;
        }

        /// <summary>
        /// Returns the parsed object, or null together with a fatal problem carrying the caller's
        /// message, so callers only check for null; JSON whose root is not an object, such as an
        /// array, also ends in the catch.
        /// </summary>
        private static JObject ParseSettings(string jsonSettings, string errorMessage, List<IPluginProblem> problems)
        {
            try
            {
                return JObject.Parse(jsonSettings);
            }
            catch (Exception exception)
            {
                _Log.Error(errorMessage, exception);
                problems.Add(new PluginFatalProblem(null, errorMessage, exception));
                return null;
            }
        }

        private static ConfigurationModel ParseConfiguration(string jsonConfiguration, List<IPluginProblem> problems)
        {
            try
            {
                // Maps the router configuration, including its ExternalDevices list, onto
                // ConfigurationModel; a JSON error becomes a fatal problem and null.
                return JsonConvert.DeserializeObject<ConfigurationModel>(jsonConfiguration);
            }
            catch (Exception exception)
            {
                var message = "Parsing router configuration failed";
                _Log.Error(message, exception);
                problems.Add(new PluginFatalProblem(null, message, exception));
                return null;
            }
        }

        private IReadOnlyList<IPluginProblem> GetLastTransmissionProblems(string pluginName)
        {
            var problems = new List<IPluginProblem>();
            // A null or empty name collects from every client plugin.
            foreach (var clientPlugin in _clientPlugins.Where(clientPlugin => string.IsNullOrEmpty(pluginName) || pluginName.Equals(clientPlugin.Name)))
            {
                var pluginProblems = clientPlugin.TransmissionProblems;
                // Drains the plugin's queue until TryDequeue finds it empty.
                while (pluginProblems.TryDequeue(out var pluginProblem))
                {
                    problems.Add(pluginProblem);
                }
            }
            return problems;
        }

        /// <summary>
        /// Returns the samples, or null with a fatal problem. object[] elements are converted one
        /// by one, and a double[] is used in place without copying. The length must equal
        /// numOfItems; for example, a five-element array with numOfItems 4 is rejected.
        /// </summary>
        private static double[] GetSamplesFromDataItems(int numOfItems, object dataItems, List<IPluginProblem> problems)
        {
            double[] samples;
            try
            {
                var type = dataItems.GetType();
                if (type != typeof(double[]) && type != typeof(object[]))
                {
                    throw new ArgumentException("Data items argument must be a single dimensional array");
                }
                if (type == typeof(object[]))
                {
                    var rawData = (object[])dataItems;
                    var columns = rawData.Length;
                    samples = new double[columns];
                    for (var columnIndex = 0; columnIndex < columns; columnIndex++)
                    {
                        samples[columnIndex] = Convert.ToDouble(rawData[columnIndex]);
                    }
                }
                else
                {
                    samples = (double[])dataItems;
                }

                if (samples.Length != numOfItems)
                {
                    throw new ArgumentException("Number of items does not match data items array dimension");
                }
            }
            catch (Exception exception)
            {
                var message = "Analyzing data items structure failed";
                _Log.Error(message, exception);
                problems.Add(new PluginFatalProblem(null, message, exception));
                return null;
            }
            return samples;
        }

        /// <summary>
        /// Returns the file of the first FileAppender with the given appender name, or an empty
        /// string when log4net has no such appender.
        /// </summary>
        private static string GetLogFileName(string appenderFilename)
        {
            var filename = string.Empty;
            foreach (var appender in _Log.Logger.Repository.GetAppenders())
            {
                if (!(appender is FileAppender fileAppender) || !fileAppender.Name.Equals(appenderFilename))
                {
                    continue;
                }

                filename = fileAppender.File;
                break;
            }

            return filename;
        }

        /// <summary>
        /// The result is the serialized problem list, followed, once a log file is known, by a line
        /// break and a plain-text pointer; callers that parse the JSON must split off that trailing
        /// line first.
        /// </summary>
        private string GetJsonProblems(IReadOnlyList<IPluginProblem> problems)
        {
            var jsonProblems = JsonConvert.SerializeObject(problems);
            if (!string.IsNullOrEmpty(_logFileName))
            {
                jsonProblems += $"\r\nFor more details see log file: {_logFileName}";
            }

            return jsonProblems;
        }
    }
}
