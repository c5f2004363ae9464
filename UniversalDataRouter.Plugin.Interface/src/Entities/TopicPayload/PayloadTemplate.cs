/*
 * Formats topic data items into a payload string using a format fixed at construction, Custom by
 * default. Custom builds each item from Configuration's format string and argument list and wraps
 * the joined items in begin and end sequences. Json serializes the items with Newtonsoft.Json and
 * ignores Configuration, and every other format joins per-item text with the separator only.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using UniversalDataRouter.Plugin.Interface.Entities.Enums;

namespace UniversalDataRouter.Plugin.Interface.Entities.TopicPayload
{
    public class PayloadTemplate
    {
        private readonly PayloadType _format;

        public PayloadTemplate() : this(PayloadType.Custom)
        {
        }

        /// <summary>
        /// Configuration settings – string format for individual data item. 
        /// Note that samples format is an inner part in the data item format.
        /// </summary>
        public PayloadTemplateConfiguration Configuration { get; set; } = new PayloadTemplateConfiguration();

        public PayloadTemplate(PayloadType format)
        {
            _format = format;
        }

        public int Id { get; set; }

        /// <summary>
        /// 0 = false, 1 = true
        /// </summary>
        public FormatOnOff IgnoreMainTopicOnOff { get; set; }

        /// <summary>
        /// 0 = false, 1 = true
        /// </summary>
        public FormatOnOff CreateChannelTopicsOnOff { get; set; }

        /// <summary>
        /// Any nonzero value counts as on, so 2 behaves like 1; only the integer fields are
        /// serialized.
        /// </summary>
        [JsonIgnore]
        public bool IsIgnoreMainTopic => IgnoreMainTopicOnOff != 0;

        [JsonIgnore]
        public bool IsCreateChannelTopics => CreateChannelTopicsOnOff != 0;

        public string GetFormattedTopicPayload(List<TopicDataItemModel> topicData)
        {
            switch (_format)
            {
                case PayloadType.Custom:
                    // For example, begin "[", end "]", separator ";" and two items rendering as
                    // "T=1.50" and "P=3.00" give "[T=1.50;P=3.00]".
                    return Configuration.BeginSequence + string.Join(Configuration.Separator, topicData.Select(GetCustomFormattedData).ToList()) + Configuration.EndSequence;

                case PayloadType.Json:
                    return JsonConvert.SerializeObject(topicData);
            }

            // Formats other than BlockAverageToString render each item as an empty string, so
            // three items with separator "," give ",,".
            return string.Join(Configuration.Separator, topicData.Select(GetFormattedData).ToList());
        }

        public string GetFormattedTopicPayload(TopicDataItemModel topicData)
        {
            switch (_format)
            {
                case PayloadType.Custom:
                    return Configuration.BeginSequence + GetCustomFormattedData(topicData) + Configuration.EndSequence;

                case PayloadType.Json:
                    return JsonConvert.SerializeObject(topicData);
            }

            return GetFormattedData(topicData);
        }

        private string GetCustomFormattedData(TopicDataItemModel topicData)
        {
            var format = Configuration.ValueFormat;

            var channelData = Configuration.ChannelData;

            // Builds one argument per configured entry, in order, so index i in Format refers to
            // the i-th entry. A Format index beyond this list makes string.Format throw
            // FormatException.
            var argumentList = channelData.Arguments.ToList();

            var args = new object[argumentList.Count];

            for (var i = 0; i < argumentList.Count; i++)
            {
                switch (argumentList[i])
                {
                    // Name, Unit, Average, Min and Max pass through unformatted, so string.Format
                    // renders them with the current culture and any format given in Format itself.
                    // The Samples cases instead use ValueFormat and the invariant culture.
                    case PayloadTemplateArgument.Name:
                        args[i] = topicData.Name;
                        break;

                    case PayloadTemplateArgument.Unit:
                        args[i] = topicData.Unit;
                        break;

                    case PayloadTemplateArgument.Average:
                        args[i] = topicData.Average;
                        break;

                    case PayloadTemplateArgument.Min:
                        args[i] = topicData.MinValue;
                        break;

                    case PayloadTemplateArgument.Max:
                        args[i] = topicData.MaxValue;
                        break;

                    case PayloadTemplateArgument.SamplesAverage:
                        // Computed from the sample array each time; an empty array makes Average,
                        // Min and Max throw InvalidOperationException. With ValueFormat "F2",
                        // samples 1 and 2 give "1.50".
                        args[i] = topicData.Samples.Average().ToString(format, CultureInfo.InvariantCulture);
                        break;

                    case PayloadTemplateArgument.SamplesMin:
                        args[i] = topicData.Samples.Min().ToString(format, CultureInfo.InvariantCulture);
                        break;

                    case PayloadTemplateArgument.SamplesMax:
                        args[i] = topicData.Samples.Max().ToString(format, CultureInfo.InvariantCulture);
                        break;

                    case PayloadTemplateArgument.Samples:
                        // Wraps the formatted samples in the array sequences, for example
                        // "[1.00,2.00]" with brackets and a comma.
                        args[i] = channelData.ArrayConfig.BeginSequence + string.Join(channelData.ArrayConfig.Separator, topicData.Samples.Select(d => d.ToString(format, CultureInfo.InvariantCulture))) + channelData.ArrayConfig.EndSequence;
                        break;
                    
                    default:
                        args[i] = string.Empty;
                        break;
                }
            }

            // For example, Format "{0}={1}" with the arguments Name and SamplesAverage gives
            // "T=1.50" for a channel named T.
            return string.Format(channelData.Format, args);
        }

        private string GetFormattedData(TopicDataItemModel topicData)
        {
            if (_format == PayloadType.BlockAverageToString)
            {
                // Uses the default number format with the invariant culture, so 1.5 renders as
                // "1.5" in any locale.
                return topicData.Samples.Average().ToString(CultureInfo.InvariantCulture);
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Selects which field of a data item fills each Format slot; Unknown and any unmatched value
    /// become an empty string.
    /// </summary>
    public enum PayloadTemplateArgument
    {
        Unknown,
        Name,
        Unit,
        Max,
        Min,
        Average,
        Samples,
        SamplesMax,
        SamplesMin,
        SamplesAverage
    }
}
