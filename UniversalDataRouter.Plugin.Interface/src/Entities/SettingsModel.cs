/*
 * Holds topics and payload templates, and TopicModel uses these settings to pick its own payload
 * template. Json and BlockAverageToString topics build a default template, while Custom topics
 * look one up by id through GetPayloadTemplate. TopicModel also finds its channel mappings by data
 * index or time index.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UniversalDataRouter.Plugin.Interface.Entities.Enums;
using UniversalDataRouter.Plugin.Interface.Entities.TopicPayload;

namespace UniversalDataRouter.Plugin.Interface.Entities
{
    /// <summary>
    /// Example configuration: Full settings model, for documentation purpose only. Replace with custom topic model.
    /// </summary>
    public class SettingsModel<T> where T : TopicModel
    {
        public char TopicStructureSeparator { get; set; }
        public List<T> Topics { get; set; }
        public List<PayloadTemplate> PayloadTemplates { get; set; }

        public PayloadTemplate GetPayloadTemplate(int id)
        {
            // Id 0 always returns a new Json template and never reads the list. Any other id gives
            // the first template with that Id, or null if there is none. PayloadTemplates must not
            // be null when a non-zero id is looked up.
            return id == 0 ? new PayloadTemplate(PayloadType.Json) : PayloadTemplates.FirstOrDefault(t => t.Id == id);
        }
    }
}

namespace UniversalDataRouter.Plugin.Interface.Entities
{
    /// <summary>
    /// Example configuration: Topics-Section, for documentation purpose only. Replace with custom topic model.
    /// </summary>
    public class TopicModel
    {
        public string Path { get; set; }
        public PayloadType PayloadFormat { get; set; }
        public int PayloadTemplateId { get; set; }
        public List<DataMappingItemModel> Channels { get; set; }
        [JsonIgnore]
        public bool IsPayloadFormatSupported { get; protected set; }
        [JsonIgnore]
        public PayloadTemplate PayloadTemplate { get; protected set; }

        /// <summary>
        /// Configuration phase: Initialize internal model data
        /// </summary>
        /// <param name="settings">Complete model, usefull for seperators, payload templates...</param>
        public virtual void Initialize<T>(SettingsModel<T> settings) where T : TopicModel
        {
            // Initialize must run before PayloadTemplate and IsPayloadFormatSupported are read,
            // because it is the only place here that sets them.
            switch (PayloadFormat)
            {
                case PayloadType.Json: //Prepare default JSON payload template model
                case PayloadType.BlockAverageToString: //Prepare rudimentary CSV payload template model
                    PayloadTemplate = new PayloadTemplate(PayloadFormat);
                    IsPayloadFormatSupported = true;
                    break;
                case PayloadType.Custom: //Search in templates
                    // A PayloadTemplateId of 0 gives the Json template even for a Custom topic. An
                    // unknown id leaves the template null and the format marked unsupported.
                    PayloadTemplate = settings.GetPayloadTemplate(PayloadTemplateId);
                    IsPayloadFormatSupported = PayloadTemplate != null;
                    break;
                default: //Error: Payload template not supported
                    PayloadTemplate = null;
                    IsPayloadFormatSupported = false;
                    break;
            }
        }
        public DataMappingItemModel GetDataMappingItem(int dataIndex)
        {
            // Find returns the first channel with this index, or null. Channels must not be null.
            return Channels.Find(c => c.DataIndex == dataIndex);
        }

        public DataMappingItemModel GetTimeMappingItem(int timeIndex)
        {
            // This works like the data lookup but compares TimeIndex.
            return Channels.Find(c => c.TimeIndex == timeIndex);
        }
    }
}
