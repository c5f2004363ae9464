/*
 * Holds device settings: a list of channels of a type derived from ChannelMappingModel, sampling
 * and buffer values, and options. RealtimeConsumerBase reads Channels, MappingKey, Name, Unit and
 * Options.AddIdentifierToChannelName from these models to build its channel table.
 */
using System.Collections.Generic;

namespace UniversalDataRouter.Plugin.Interface.Entities
{
    /// <summary>
    /// Inherit the new channel settings model from this settings model to have channel settings and additional device settins
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ExternalDeviceChannelSettingsModel<T> : ExternalDeviceSettingsModel where T : ChannelMappingModel
    {
        /// <summary>
        /// This is null unless it is set, and CreateChannelMapping goes through it, so it must be
        /// filled. The list order sets the channel ids.
        /// </summary>
        public List<T> Channels { get; set; }
    }

    /// <summary>
    /// Description of channel settings
    /// </summary>
    public abstract class ChannelMappingModel
    {
        /// <summary>
        /// Unique name for the required channel mapping
        /// </summary>
        public abstract string MappingKey { get; }

        /// <summary>
        /// User defined channel name
        /// </summary>
        public string Name { get; set; } // User defined channel name
        /// <summary>
        /// User defined channel unit
        /// </summary>
        public string Unit { get; set; }
    }

    /// <summary>
    /// AddMappedChannel reads Options, so it must not be null once channels are mapped.
    /// </summary>
    public class ExternalDeviceSettingsModel
    {
        /// <summary>
        /// General device settings
        /// </summary>
        public DaqSettingsModel DaqSettings { get; set; }

        /// <summary>
        /// Additional device settings
        /// </summary>
        public OptionsModel Options { get; set; }
    }

    /// <summary>
    /// General DAQ settings
    /// </summary>
    public class DaqSettingsModel
    {
        public double SampleRate { get; set; } //!< Sample rate in 1/s
        public double BufferCapacity { get; set; } //!< Buffer capacity in seconds
    }

    /// <summary>
    /// Additional settings
    /// </summary>
    public class OptionsModel
    {
        /// <summary>
        /// When true, mapped channel names become the device name, then "_", then the channel name.
        /// </summary>
        public bool AddIdentifierToChannelName { get; set; }
    }
}
