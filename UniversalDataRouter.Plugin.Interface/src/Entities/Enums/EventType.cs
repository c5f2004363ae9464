/*
 * Event kinds passed to ExecuteOnEvent; Unknown is 0 and therefore the default.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.Enums
{
    public enum EventType
    {
        Unknown,
        StartPublishing,
        StopPublishing,
        PluginControl
    }
}
