/*
 * Plugin metadata: default ports keyed by string, a topic separator and the supported payload
 * format names.
 */
using System.Collections.Generic;

namespace UniversalDataRouter.Plugin.Interface.Interfaces
{
    public interface IPluginInfo
    {
        Dictionary<string, int> DefaultPorts { get; }

        char DefaultTopicStructureSeparator { get; }

        List<string> PayloadFormats { get; }
    }
}
