/*
 * Payload formats chosen by PayloadTemplate; Unknown is 0, which is the default.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.Enums
{
    public enum PayloadType
    {
        Unknown,
        Custom,
        Json,
        BlockAverageToString,
        Avro
    }
}
