/*
 * One calculation for one channel. Type names a processing plugin that PluginFactory creates. JSON
 * properties that match no member are collected in AdditionalData, and the "Configuration" entry
 * is passed to the plugin as compact JSON text. ExecuteCalculation counts blocks against
 * Reduction, tells the plugin whether this block should be published, and keeps the last result
 * that is not null. InitializeCalculation must succeed first, because only then is
 * ProcessingPlugin set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UniversalDataRouter.Plugin.Interface.Entities.Problems;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.Plugin.Interface.Entities
{
    public class DataProcessingItemModel
    {
        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        #region Serialized Fields
        public string Name { get; set; } //Calculation name
        public string Type { get; set; } //Calculation type (e.g. AVERAGE, AMPLITUDE, ...)
        public int Reduction { get; set; } //1/x reduction (Execute calculation every x blocks, return 0 otherwise)
        #endregion Serialized Fields

        #region Non serialized Fields
        [JsonIgnore]
        public IProcessingPlugin ProcessingPlugin { get; private set; } //Object instance
        [JsonIgnore]
        public object Result { get; private set; } //Calculation result (e.g. float, array of float, ...)
        #endregion

        private const string DATA_PROCESSING_SETTINGS = "Configuration";
        /// <summary>
        /// JsonExtensionData gathers all JSON properties that match no member of this class, so
        /// "Configuration" and any other extra keys land here.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; } = new Dictionary<string, JToken>();
        private int _reductionCount;

        public bool InitializeCalculation(double samplingRate, List<IPluginProblem> problems)
        {
            _Log.Info($"Calculation: {Name}, Type: {Type}, Reduction: {Reduction}, SamplingRate: {samplingRate}");
            IPlugin plugin = null;
            // The reduction counter restarts on every initialization.
            _reductionCount = 0;
            try
            {
                plugin = PluginFactory.CreateRouterPlugin(Type);
                if (plugin is IProcessingPlugin procPlugin)
                {
                    var settings = string.Empty;
                    if (AdditionalData.ContainsKey(DATA_PROCESSING_SETTINGS))
                    {
                        // Formatting.None writes the configuration as compact JSON text. Without
                        // the key, the plugin gets an empty string.
                        settings = AdditionalData[DATA_PROCESSING_SETTINGS].ToString(Formatting.None);
                    }
                    if (procPlugin.Initialize(samplingRate, settings, out var initProblems))
                    {
                        ProcessingPlugin = procPlugin;
                        return true;
                    }
                    problems.AddRange(initProblems);
                    return false;
                }
                // This is also reached when the factory returns null, because a null value fails
                // the type test.
                problems.AddRange(new List<IPluginProblem> { new PluginProblem(plugin, "Wrong plugin interface type") });
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions from the factory or from Initialize become fatal problems, and plugin
                // may still be null at this point.
                var problem = "Create or initialize new processing plugin instance failed";
                _Log.Error(problem, ex);
                problems.AddRange(new List<IPluginProblem> { new PluginFatalProblem(plugin, problem, ex) });
                return false;
            }
        }

        public bool ExecuteCalculation(double[] newSamples, List<IPluginProblem> problems)
        {
            var publish = false;
            // With Reduction 3, the first two calls do not publish, the third publishes and resets
            // the counter, so every third block is published. A Reduction of 0 or 1 publishes on
            // every call.
            if (++_reductionCount >= Reduction)
            {
                publish = true;
                _reductionCount = 0;
            }

            try
            {
                // If initialization failed, ProcessingPlugin is null, and the exception from this
                // call is reported below as a fatal problem.
                var result = ProcessingPlugin.ProcessChannel(newSamples, publish, out var procProblems);
                // A null result leaves the earlier Result in place and adds the plugin's problems.
                if (result != null)
                {
                    Result = result;
                    return true;
                }
                problems.AddRange(procProblems);
                return false;
            }
            catch (Exception ex)
            {
                var problem = "Execute processing plugin instance failed";
                _Log.Error(problem, ex);
                problems.AddRange(new List<IPluginProblem> { new PluginFatalProblem(ProcessingPlugin, problem, ex) });
                return false;
            }
        }
    }
}
