/*
 * Channel description with every property settable. Channel implements it, and IConsumerPlugin
 * lists its channels through it.
 */
using UniversalDataRouter.Plugin.Interface.Entities.Enums;

namespace UniversalDataRouter.Plugin.Interface.Interfaces
{
    public interface IPluginChannel
    {
        string Name { get; set; }

        int Id { get; set; }

        string Unit { get; set; }

        DataType DataType { get; set; }

        bool IsActive { get; set; }

        bool IsAvailable { get; set; }
    }
}
