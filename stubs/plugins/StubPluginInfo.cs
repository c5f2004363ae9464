/*
 * Plugin information of the stand-in plugins: default ports, the topic separator '/' and the
 * payload formats a plugin writes.
 */
using System.Collections.Generic;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.StubPlugins
{
    public class StubPluginInfo : IPluginInfo
    {
        public StubPluginInfo(Dictionary<string, int> defaultPorts, params string[] payloadFormats)
        {
            DefaultPorts = defaultPorts;
            PayloadFormats = new List<string>(payloadFormats);
        }

        public Dictionary<string, int> DefaultPorts { get; }

        public char DefaultTopicStructureSeparator => '/';

        public List<string> PayloadFormats { get; }
    }
}
