/*
 * Maps one channel to its positions in the data and time buffers, its topic name and unit, and a
 * list of calculations. The serialized values come from settings, while the tick fields are filled
 * at run time to follow timestamps from block to block. InitializeCalculations must run before
 * ExecuteCalculations: it turns TimeBetweenSamples into a sample rate and sets up each
 * calculation. Both methods add to the shared problems list and return true only if that list is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Newtonsoft.Json;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.Plugin.Interface.Entities
{
    public class DataMappingItemModel
    {
        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        #region Serialized Fields
        /// <summary>
        /// Both indexes default to -1, which matches no real buffer position, so TopicModel's
        /// lookups never find this item by that index.
        /// </summary>
        public int DataIndex { get; set; } = -1; //Index in the buffer, for data-channels
        public int TimeIndex { get; set; } = -1; //Index in the buffer, for time-ticks
        public string Name { get; set; } //Topic name
        public string Unit { get; set; } //Channel unit
        public int SampleRateGroup { get; set; } //Samplerate-group within blocksize
        /// <summary>
        /// TimeBetweenSamples: Time between measurement blocks for each sample rate group
        /// </summary>
        public double TimeBetweenSamples { get; set; }
        public List<DataProcessingItemModel> Calculations { get; set; } //Processing methods performed on grouped samples (e.g. mean value, amplitude)
        /// <summary>
        /// PublishOnlyCalculationsOnOff: Publish or do not publish raw data, 0 = publish raw data 1 = only publish calculated data
        /// </summary>
        public TopicPayload.FormatOnOff PublishOnlyCalculationsOnOff { get; set; } = 0; //0 = Publish raw data, 1 only calculated data
        [JsonIgnore]
        public object AdditionalData { get; set; } //Additional information. Not shared with router, used for IO driver internals
        public string SensorName { get; set; }
        public string SensorId { get; set; }
        public string SensorSerialNumber { get; set; }

        #endregion Serialized Fields

        #region Non serialized Fields

        /// <summary>
        /// LastTimestamp: Last timestamp of one data block -> can be used in different mapping items
        /// </summary>
        [JsonIgnore]
        public long LastTimestampAsTicks { get; set; } = -1; //Last Timestamp for Gap Fill Algorithm

        [JsonIgnore]
        public long FirstTimestampAsTicks { get; set; } //First timestamp of one measurement block

        /// <summary>
        /// This is worked out again from TimeBetweenSamples every time it is read.
        /// </summary>
        [JsonIgnore]
        public long TimeBetweenSamplesAsTicks => Helper.TimeAsTicks(TimeBetweenSamples);

        /// <summary>
        /// While LastTimestampAsTicks is still below the first timestamp, for example its start
        /// value of -1, the next timestamp is the first one. Otherwise it is the last one plus one
        /// step: first 1000 and last -1 give 1000, and last 1000 with a step of 20 gives 1020.
        /// </summary>
        [JsonIgnore]
        public long NextTimestampAsTicks => LastTimestampAsTicks >= FirstTimestampAsTicks ? LastTimestampAsTicks + TimeBetweenSamplesAsTicks : FirstTimestampAsTicks;
        #endregion

        public bool InitializeCalculations(List<IPluginProblem> problems)
        {
            _Log.Info($"Channel: {Name}, Unit: {Unit}, DataIndex: {DataIndex}, TimeIndex: {TimeIndex}, SampleRateGroup: {SampleRateGroup}, TimeBetweenSamples: {TimeBetweenSamples}, AsTicks: {TimeBetweenSamplesAsTicks}");
            _Log.Info($"SensorName: {SensorName}, SensorId: {SensorId}, SensorSerialNumber: {SensorSerialNumber}, PublishOnlyCalculations: {PublishOnlyCalculationsOnOff != 0}");
            // A missing list becomes empty, so ExecuteCalculations can run after this without a
            // null list.
            if (Calculations == null)
            {
                Calculations = new List<DataProcessingItemModel>();
            }
            // The factor 1000 treats TimeBetweenSamples as milliseconds: 2 gives 0.5 × 1000 = 500
            // per second. A value of zero gives a rate of 0 instead of dividing by zero.
            var sampleRate = TimeBetweenSamples != 0 ? 1.0 / TimeBetweenSamples : 0;
            sampleRate *= 1000; //Transfer into 1/s 

            // Every calculation is set up even after one of them fails, and their own return
            // values are ignored. The result comes only from the number of entries in problems.
            foreach (var item in Calculations)
            {
                item.InitializeCalculation(sampleRate, problems);
            }

            return problems.Count == 0;
        }

        /// <summary>
        /// Each calculation gets the same array of samples. One failure does not stop the others
        /// from running.
        /// </summary>
        public bool ExecuteCalculations(double[] newSamples, List<IPluginProblem> problems)
        {
            foreach (var item in Calculations)
            {
                item.ExecuteCalculation(newSamples, problems);
            }
            return problems.Count == 0;
        }
    }
}
