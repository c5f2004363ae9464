/*
 * One channel's data in a topic payload, serialized whole for the Json format. MaxValue, MinValue
 * and Average are stored values independent of Samples, while the PayloadTemplate Samples
 * arguments compute from the array. The count fields are also set separately and are never checked
 * against the array lengths.
 */
using System.Collections.Generic;

namespace UniversalDataRouter.Plugin.Interface.Entities.TopicPayload
{
    /// <summary>
    /// Item in final topic payload
    /// </summary>
    public class TopicDataItemModel
    {
        /// <summary>
        /// Channel name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Unit
        /// </summary>
        public string Unit { get; set; }

        public int SampleRateGroup { get; set; }

        /// <summary>
        /// Delay between samples
        /// </summary>
        public double TimeBetweenSamples { get; set; }

        public double MaxValue { get; set; }

        public double MinValue { get; set; }

        public double Average { get; set; }

        /// <summary>
        /// Number of samples on channel
        /// </summary>
        public int NumberOfSamples { get; set; }

        public double[] Samples { get; set; }

        public int NumberOfCalculations { get; set; }

        public List<TopicCalcItemModel> Calculations { get; set; }
    }
}
