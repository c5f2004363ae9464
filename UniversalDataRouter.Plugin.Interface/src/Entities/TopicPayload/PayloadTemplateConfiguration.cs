/*
 * Plain settings for building text payloads: sequences that begin and end an array and the
 * separator between items, a format string with its arguments for each channel, and formats for
 * time and values. With the defaults, arrays have no opening or closing sequence, items are
 * separated by commas, and each channel is written with "{0}" filled by SamplesAverage.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.TopicPayload
{
    public class PayloadTemplateArrayConfig
    {
        public string BeginSequence { get; set; } = string.Empty;
        public string EndSequence { get; set; } = string.Empty;
        public string Separator { get; set; } = ",";
    }

    public class PayloadTemplateChannelData
    {
        /// <summary>
        /// Given formatstring for each subitem as formatstring for String.Format(...)
        /// PayloadTemplateArgument is mapped to {0}, {1}, ...
        /// </summary>
        public string Format { get; set; } = "{0}";

        /// <summary>
        /// The arguments fill the placeholders of Format in order, the first one going to {0}.
        /// String.Format throws FormatException when Format refers to an index that has no
        /// argument, for example {1} with only this default argument.
        /// </summary>
        public PayloadTemplateArgument[] Arguments { get; set; } = { PayloadTemplateArgument.SamplesAverage };

        public PayloadTemplateArrayConfig ArrayConfig { get; set; } = new PayloadTemplateArrayConfig();
    }



    /// <summary>
    /// Template options for BlockAverageToString payload
    /// </summary>
    public class PayloadTemplateConfiguration : PayloadTemplateArrayConfig
    {
        public string TimeFormat { get; set; } = string.Empty;
        public string ValueFormat { get; set; } = string.Empty;
        public PayloadTemplateChannelData ChannelData { get; set; } = new PayloadTemplateChannelData();
    }
}
