/*
 * Declares the router operations: initialization and termination, configuration and preparation,
 * connecting and disconnecting, starting and stopping, sending data, and per-plugin queries by
 * name. Calls that can fail return a bool and report problems as JSON text through an out
 * parameter, and inputs such as settings and preparations are JSON strings too.
 */
namespace UniversalDataRouter
{
    public interface IComRouter
    {
        bool Initialize();                                                      // see Plugin.Interface.IPlugin.Initialize()
        string GetJsonPluginDescriptions();                                     // see Router.GetJsonPluginDescriptions()
        string GetJsonPluginInfos();                                            // see Router.GetJsonPluginInfos()
        bool Configure(string jsonSettings, out string jsonProblems);           // see Router.Configure()
        bool Prepare(string jsonPreparations, out string jsonProblems);         // see Router.Prepare()
        bool Connect(out string jsonProblems);                                  // see Router.Connect()
        /// <summary>
        /// Data arrives as an untyped ref object together with an item size. Transmit describes it
        /// as rows by columns, while the two single-channel variants take a channel number and an
        /// item count.
        /// </summary>
        bool Transmit(int itemSize, int numOfRows, int numOfColumns, ref object dataItems, out string jsonProblems);                       // see Router.Transmit()
        bool TransmitSingleChannel(int channel, int itemSize, int numOfItems, ref object dataItems, out string jsonProblems);              // see Router.TransmitSingleChannel()
        bool TransmitTimeChannel(int channel, int itemSize, int numOfItems, ref object dataItems, out string jsonProblems);                // see Router.TransmitTimeChannel()
        bool Disconnect(out string jsonProblems);                               // see Router.Disconnect()
        bool Start(out string jsonProblems);                                    // see Router.Start()
        bool Stop(out string jsonProblems);                                     // see Router.Stop()
        bool ExecuteOnEvent(string jsonEventInfo, out string jsonProblems);     // see Router.ExecuteOnEvent

        bool IsConnected { get; }                                               // see Router.IsConnected
        void Terminate();                                                       // see Plugin.Interface.IPlugin.Terminate()
        /// <summary>
        /// The per-plugin queries select the plugin by name; GetJsonLastTransmissionProblems
        /// returns an int alongside its JSON text.
        /// </summary>
        bool IsPluginConnected(string pluginName);
        int GetJsonLastTransmissionProblems(string pluginName, out string jsonProblems);                       // see Router.GetJsonLastTransmissionProblems()
        string GetJsonCurrentPreparations(string pluginName);                                               // see Router.GetJsonCurrentPreparations()
    }
}
