/*
 * Two-state switch of the payload settings; JSON carries it as 0 (Off) or 1 (On).
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.TopicPayload
{
    public enum FormatOnOff
    {
        Off = 0,
        On = 1
    }
}
