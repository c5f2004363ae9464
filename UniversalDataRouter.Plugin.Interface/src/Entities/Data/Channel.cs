/*
 * Settable implementation of IPluginChannel. Id starts at -1, so an unassigned channel differs
 * from id 0, and DataType defaults to Unknown.
 */
using UniversalDataRouter.Plugin.Interface.Entities.Enums;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.Plugin.Interface.Entities.Data
{
    /// <summary>
    /// Defines a channel.
    /// </summary>
    public class Channel: IPluginChannel
    {
        public string Name { get; set; }

        public int Id { get; set; } = -1;

        public string Unit { get; set; }

        public DataType DataType { get; set; }

        public bool IsActive { get; set; }

        public bool IsAvailable { get; set; }
    }
}
